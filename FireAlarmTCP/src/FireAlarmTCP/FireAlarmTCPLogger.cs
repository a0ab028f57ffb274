/*
 * Writes timestamped log lines to the console for all server threads. It filters them by a shared
 * command log level and serializes output under a lock so lines from different threads don't mix.
 * The level is a volatile static, so a change made on one thread, such as by a client's log-level
 * command, is seen by the others. LogAvailableDevicePackets drains the library's packet log and
 * prints one line per packet.
 */
using System;
using System.IO;
using System.Text;

namespace FireAlarmTcp {

	////////	functions to print log information

	public class FireAlarmTcpLogger {

		////////	command log levels

		public enum CommandLogLevel : int {
			/// <summary>
			/// Levels are compared numerically, so each includes the lower ones: ParsedRx (2)
			/// enables LogInfo, LogCommand and LogParsedMessage but not LogRawMessage, which needs
			/// Raw (3).
			/// </summary>
			Errors = 0,
			Info = 1,
			ParsedRx = 2,
			Raw = 3,
		}

		////////	runtime data

		private static volatile CommandLogLevel commandLogLevel = CommandLogLevel.Errors;
		private static object logPrintingLock = new object();
		/// <summary>
		/// Held across a whole poll so two threads draining the packet log don't interleave their
		/// packets; it is taken before logPrintingLock, never inside it.
		/// </summary>
		private static object deviceLoggingLock = new object();
		private static TextWriter logWriter = Console.Out;


		////////	functions to set the log level

		public static void SetCommandLogLevel(int level) {
			// Out-of-range values are ignored and the current level is kept.
			if (level >= 0 && level <= (int) CommandLogLevel.Raw) {
				commandLogLevel = (CommandLogLevel) level;
			}
		}

		public static void SetDeviceLogLevel(AD300A.FireAlarm fireAlarmLib, int level) {
			if (level >= 0 && level <= (int) AD300A.FireAlarm.LogModes.AllNet) {
				fireAlarmLib.SetLogMode((AD300A.FireAlarm.LogModes) level);
			}
		}


		////////	log message(s), using the given level, including the message level readable name, as a line

		public static void LogError(string format, params object[] args) {
			// Errors are written at every level.
			lock (logPrintingLock) {
				LogPrefix("- ");
				logWriter.WriteLine(format, args);
			}
		}

		public static void LogInfo(string format, params object[] args) {
			if (commandLogLevel > CommandLogLevel.Errors) lock (logPrintingLock) {
				LogPrefix("");
				logWriter.WriteLine(format, args);
			}
		}

		public static void LogCommand(string info, string command) {
			if (commandLogLevel > CommandLogLevel.Errors) lock (logPrintingLock) {
				LogPrefix(info);
				logWriter.WriteLine(command);
			}
		}

		public static void LogParsedMessage(string info, MessageUtils.ParsedMessage parsed) {
			if (commandLogLevel >= CommandLogLevel.Info) lock (logPrintingLock) {
				LogPrefix(info);
				parsed.Print(logWriter, "", commandLogLevel == CommandLogLevel.Info);
			}
		}

		public static void LogRawMessage(string info, byte[] part1, byte[] part2) {
			if (commandLogLevel >= CommandLogLevel.Raw) lock (logPrintingLock) {
				LogPrefix(info);
				MessageUtils.PrintRawMessageData(logWriter, part1);
				if (part2 != null) {
					MessageUtils.PrintRawMessageData(logWriter, part2);
				}
				
				logWriter.WriteLine();
			}
		}


		////////	poll the FireAlarm interface library for logged packets to transmit; don't interleave 
		////////	packet prints

		public static void LogAvailableDevicePackets(AD300A.FireAlarm fireAlarmLib) {
			lock (deviceLoggingLock) {

				if (fireAlarmLib.DidLogLosePackets) {
					LogInfo("some packets not logged because of full library list");
				}

				AD300A.Packet[] packets = fireAlarmLib.GetLoggedPackets();
				if (packets != null && packets.Length > 0) {
					foreach (AD300A.Packet packet in packets) {
						lock (logPrintingLock) {
							LogPrefix("pkt: ");
							logWriter.WriteLine("{0}", packet.Describe(Encoding.ASCII, true));
						}
					}
				}
			}
		}


		////////	worker function: make our log prefix; don't call outside of lock (logPrintingLock)

		private static void LogPrefix(string info) {
			// Writes no newline; the caller finishes the line while still holding logPrintingLock.
			logWriter.Write("{0} {1}: {2}", DateTime.Now.ToString("dd-MM-yyy.hh:mm:ss.fff"), FireAlarmTcp.ProgName, info);
		}
		
	}
}
