using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace FireAlarmTcp {

	////////	client message format: one line of printable ASCII ended by LF (a CR before the LF is
	////////	dropped); the command, then each field preceded by ',' or, when it starts a new group, ';'

	public class MessageUtils {

		private static readonly char[] FieldSeparators = { ',', ';' };


		////////	collect received bytes into message lines

		public class RxMessageBuilder {
			int maxCount;
			byte[] buffer;
			int count = 0;


			////////	construct a builder for lines of at most 'maxCount' bytes
			public RxMessageBuilder(int maxCount) {
				this.maxCount = maxCount;
				// Example with maxCount 4096: the buffer holds 4097, so 4096 bytes plus CR pass,
				// while 4097 bytes without CR exceed maxCount and are dropped.
				buffer = new byte[maxCount + 1];				// room for the CR before the LF
			}


			////////	add one byte, return the finished line (without CR / LF) when its LF arrives, else NULL;
			////////	an over-long line is dropped whole
			public byte[] AddByte(byte b) {
				if (b != '\n') {
					if (count < buffer.Length) buffer[count] = b;
					// count stops at buffer.Length + 1, so it cannot overflow however long the
					// line runs.
					if (count <= buffer.Length) count++;		// a count past the buffer marks an over-long line
					return null;
				}

				int length = count;
				// The length bound skips the CR check for a line that overran the buffer; the
				// maxCount test then drops it.
				if (length > 0 && length <= buffer.Length && buffer[length - 1] == '\r') length--;
				count = 0;
				if (length > maxCount) {
					return null;
				}

				byte[] data = new byte[length];
				Array.Copy(buffer, data, length);
				FireAlarmTcpLogger.LogRawMessage("<-- ", data, null);
				return data;
			}
		}


		////////	return TRUE if the message is not empty and all printable ASCII

		public static bool CheckMessage(byte[] data) {
			if (data.Length == 0) {
				return false;
			}

			foreach (byte b in data) {
				// This also rejects a CR left inside the line.
				if (b < 0x20 || b > 0x7E) return false;
			}
			return true;
		}


		////////	a received message split into its command and parameters

		public class ParsedMessage {
			public string command;
			public string[] parameters;
			string text;


			////////	parse one message line
			public ParsedMessage(byte[] data) {
				text = Encoding.ASCII.GetString(data);
				// Both separators split alike, so parameter indexes run across groups:
				// "FAGE,7,1;2,10" gives command FAGE and parameters 7, 1, 2, 10.
				string[] parts = text.Split(FieldSeparators);
				// Split always returns at least one element, so parts[0] exists.
				command = parts[0];
				parameters = new string[parts.Length - 1];
				Array.Copy(parts, 1, parameters, 0, parameters.Length);
			}


			////////	print the message as one line (brief), or the command and each parameter on a line
			public void Print(TextWriter writer, string indent, bool brief) {
				if (brief) {
					writer.WriteLine(text);
					return;
				}

				writer.WriteLine(command);
				for (int i = 0; i < parameters.Length; i++) {
					writer.WriteLine("{0}  [{1}] {2}", indent, i, parameters[i]);
				}
			}
		}


		////////	build and send a message to a client

		public class MessageString {
			StringBuilder builder;


			////////	start a message with its command
			public MessageString(string command) {
				builder = new StringBuilder(command);
			}


			////////	add a field; 'newGroup' starts a new group of fields
			public void AddField<T>(T value, bool newGroup) {
				// Values must not contain ',' or ';', or the client splits them into extra fields.
				builder.Append(newGroup ? ';' : ',');
				builder.Append(value);
			}


			////////	send the message line, return FALSE if the client has gone
			public bool Send(NetworkStream stream) {
				string line = builder.ToString();
				// Characters outside ASCII are sent as '?'.
				byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
				try {
					stream.Write(bytes, 0, bytes.Length);
				}
				catch (IOException) {
					// A gone client yields false, and only a successful write is logged.
					return false;
				}
				catch (ObjectDisposedException) {
					return false;
				}

				FireAlarmTcpLogger.LogCommand("--> ", line);
				FireAlarmTcpLogger.LogRawMessage("--> ", bytes, null);
				return true;
			}
		}


		////////	print message bytes as hex, with no line end

		public static void PrintRawMessageData(TextWriter writer, byte[] data) {
			writer.Write(BitConverter.ToString(data));
		}
	}
}
