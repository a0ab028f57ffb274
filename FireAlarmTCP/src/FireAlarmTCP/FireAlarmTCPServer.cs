using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FireAlarmTcp {

	public class FireAlarmTcpServer {

		////////	thread / packet logging behavior

		const int PacketLogCheckIntervalMs = 500;				// check device packet log every half second

		////////	message memory allocation

		const int MaxRxMessageCount = 4*1024;					// maximum legal message size

		////////	child threads

		volatile NetworkStream currentClientStream = null;		// stream used to talk to current client, or NULL


		////////	run this server
		public void Run(AD300A.FireAlarm fireAlarmLib, int port, int readTimeoutS, int pingInterval_S) {

			// start the TCP listener
			TcpListener server = null;
			try {
				server = new TcpListener(IPAddress.Any, port);
				server.Start();
			}
			catch (SocketException) {
				FireAlarmTcpLogger.LogError("Could not start TCP listener on port {0}", port);
				return;
			}

			// start the keepalive thread
			Thread keepaliveThread = new Thread(KeepaliveThread);
			// These threads loop forever; marking them background lets the process exit once Run
			// returns.
			keepaliveThread.IsBackground = true;
			keepaliveThread.Start(pingInterval_S);

			// start the device logging thread
			Thread deviceLoggingThread = new Thread(DeviceLoggerThread);
			deviceLoggingThread.IsBackground = true;
			deviceLoggingThread.Start(fireAlarmLib);

			// wait for client connections
			try {
				WaitForeverForConnections(fireAlarmLib, server, readTimeoutS);
			}
			// stop the TCP Listener
			finally {
				server.Stop();
			}
		}



		////////	wait forever accepting & handling connections from clients

		void WaitForeverForConnections(AD300A.FireAlarm fireAlarmLib, TcpListener server, int readTimeoutS) {
			int clientNumber = 0;

			while (true) {
				// wait for (and accept) one client connection
				FireAlarmTcpLogger.LogInfo("TCP server listening");
				// Clients are served one at a time on this thread; a second client waits in the
				// listen queue until the current one disconnects.
				TcpClient client = server.AcceptTcpClient();
				// A read that waits this long throws inside BufferedReader, which ends the
				// connection, so clients must send something (such as a PONG) within this time.
				// Zero means no timeout.
				client.ReceiveTimeout = readTimeoutS * 1000;		// client timeout

				clientNumber++;
				FireAlarmTcpLogger.LogInfo("client {0} connected", clientNumber);

				// handle the connection
				try {
					HandleClientConnection(fireAlarmLib, client.GetStream());
				}
				catch (SocketException e) {
					// Any other exception leaves this loop, and Run's finally stops the listener.
					FireAlarmTcpLogger.LogInfo("error in client {0} connection: {1}", clientNumber, e);
				}
				finally {
					client.Close();
					FireAlarmTcpLogger.LogInfo("client {0} disconnected", clientNumber);
				}
			}
		}



		////////	handle one client connection

		void HandleClientConnection(AD300A.FireAlarm fireAlarmLib, NetworkStream stream) {

			// create buffered reader, message receiver, and message handler
			BufferedReader buffReader = new BufferedReader(stream);
			MessageUtils.RxMessageBuilder msgRxBuilder = new MessageUtils.RxMessageBuilder(MaxRxMessageCount);
			MessageHandler msgHandler = new MessageHandler(fireAlarmLib);

			// Publishing the stream lets the keepalive thread ping. It is cleared in finally, so
			// pings stop before the socket is closed.
			currentClientStream = stream;
			try {
				// send initial server identification message
				MessageUtils.MessageString serverIdMsg = new MessageUtils.MessageString("ping");
				serverIdMsg.Send(currentClientStream);

				// handle client messages
				byte b;
				while (buffReader.ReadByte(out b)) {

					// add the byte to the received message buffer; if we have a complete message,
					// then use it
					byte[] packetData = msgRxBuilder.AddByte(b);
					if (packetData != null && MessageUtils.CheckMessage(packetData)) {
						MessageUtils.ParsedMessage parsedMsg = new MessageUtils.ParsedMessage(packetData);
						// Device packets are flushed first so they log ahead of the client message
						// that follows them.
						FireAlarmTcpLogger.LogAvailableDevicePackets(fireAlarmLib);		// log any device packets

						// log & handle this message
						FireAlarmTcpLogger.LogParsedMessage("<-- ", parsedMsg);
						msgHandler.HandleMessage(stream, parsedMsg);
					}
				}
			}
			catch (Exception e) {
				throw e;
			}
			finally {
				currentClientStream = null;
			}
		}


		////////	send a regular 'ping' messages when connected

		void KeepaliveThread(object threadArg) {
			int sleepTime = ((int) threadArg) * 1000;

			while (true) {

				// if a client is connected...
				if (currentClientStream != null) {

					// send keepalive 'ping' message
					MessageUtils.MessageString pingMsg = new MessageUtils.MessageString("ping");
					try {
						// The field is read again here, so it can turn null after the check above.
						// Send then throws NullReferenceException from the null stream.
						pingMsg.Send(currentClientStream);
					}
					catch (NullReferenceException) {
						// do nothing; client was probably disconnected while we were trying to transmit
					}
				}

				// wait until next 'ping' interval
				Thread.Sleep(sleepTime);
			}
		}


		////////	poll device packets, and print them to log

		void DeviceLoggerThread(object threadArg) {
			AD300A.FireAlarm fireAlarmLib = (AD300A.FireAlarm) threadArg;

			while (true) {

				// log any available packets
				FireAlarmTcpLogger.LogAvailableDevicePackets(fireAlarmLib);

				// sleep until next check interval
				Thread.Sleep(PacketLogCheckIntervalMs);
			}
		}
	}



	////////	buffered reader to make stream receive less chunky & more efficient

	class BufferedReader {
		NetworkStream stream;

		byte[] buffer = new byte[4096];					// messages shouldn't be longer than this

		int bufferCount = 0;
		int bufferReadCount = 0;


		////////	construct a reader
		public BufferedReader(NetworkStream stream) {
			this.stream = stream;
		}


		////////	read one byte, return true if one returned, false if stream closed
		public bool ReadByte(out byte dest) {

			bool readOkay = true;
			// Serve from the buffer while bytes remain; refill only once it is drained.
			if (bufferReadCount < bufferCount) {
				dest = buffer[bufferReadCount++];
			}
			else {
				int count = 0;
				try {
					count = stream.Read(buffer, 0, buffer.Length);
				}
				catch (System.IO.IOException) {
					// this can happen when client disconnects - it's okay to ignore
					count = 0;
				}
				catch (SocketException) {
					// this can happen when client disconnects or communication times out - it's okay to ignore
					count = 0;
				}

				// Read returns 0 when the peer closes. That, a timeout or a socket error all end
				// the connection by returning false.
				if (count > 0) {
					bufferCount = count;
					dest = buffer[0];
					bufferReadCount = 1;
				}
				else {
					readOkay = false;
					dest = 0;
				}
			}
			return readOkay;
		}


		////////	'clear' the buffered data
		void Clear() {
			bufferCount = 0;
			bufferReadCount = 0;
		}
	}
}
