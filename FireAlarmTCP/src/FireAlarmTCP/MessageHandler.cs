using System;
using System.Net.Sockets;

namespace FireAlarmTcp {

	/// <summary>Handles received messages, and processes replies.</summary>
	public class MessageHandler {

		private const int MinListType = 0;								// min event list type
		private const int MaxListType = 2;								// max event list type

		/// <summary>
		/// Bounds come from the enums, so levels added there are accepted here without edits.
		/// </summary>
		private const int MinCommandLoglevel = (int) FireAlarmTcpLogger.CommandLogLevel.Errors;		// min command log level value
		private const int MaxCommandLoglevel = (int) FireAlarmTcpLogger.CommandLogLevel.Raw;		// max command log level value

		private const int MinDeviceLoglevel = (int) AD300A.FireAlarm.LogModes.None;		// min device log level value
		private const int MaxDeviceLoglevel = (int) AD300A.FireAlarm.LogModes.AllNet;		// max device log level value

		////////	runtime data

		AD300A.FireAlarm fireAlarmLib = null;


		////////	constructor
		public MessageHandler(AD300A.FireAlarm fireAlarmLib) {
			this.fireAlarmLib = fireAlarmLib;
		}


		////////	handle a message
		public void HandleMessage(NetworkStream stream, MessageUtils.ParsedMessage parsed) {

			// Commands match case-sensitively; each reply uses the lowercase form of its command.
			// The deviceId parsed below is only echoed back, never checked.
			string command = parsed.command;
			string[] parms = parsed.parameters;
			int requestId = 0;
			int deviceId = 0;

			// handle message
			if (command == "PONG") {

				// do nothing in response to 'PONG'
				;
			}

			////////  device / library information message

			else if (command == "FAVI") {

				// get message parameters
				if (ParseParm(command, parms, 0, out requestId)) {

					// send device version message
					SendVersionInfo(stream, requestId);
				}
			}

			////////  device connection status message

			else if (command == "FACS") {

				// get message parameters
				if (ParseParm(command, parms, 0, out requestId) && ParseParm(command, parms, 1, out deviceId)) {

					// send device connection status message
					SendDeviceConnectionStatus(stream, requestId, deviceId);
				}
			}


			////////  device information message

			else if (command == "FADI") {

				// get message parameters
				if (ParseParm(command, parms, 0, out requestId) && ParseParm(command, parms, 1, out deviceId)) {

					// send device information message
					SendDeviceInformation(stream, requestId, deviceId);
				}
			}


			////////  event list information message

			else if (command == "FAEI") {

				// get message parameters
				if (ParseParm(command, parms, 0, out requestId) && ParseParm(command, parms, 1, out deviceId)) {

					// send event information message
					SendEventListInformation(stream, requestId, deviceId);
				}
			}


			////////  get list of device event message

			else if (command == "FAGE") {

				// get message parameters
				int listType = 0;
				int eventsPerReply = 0;
				// A missing or non-numeric parameter gets no reply; ParseParm only logs it. Extra
				// parameters are ignored.
				if (ParseParm(command, parms, 0, out requestId) && ParseParm(command, parms, 1, out deviceId) && ParseParm(command, parms, 2, out listType) && ParseParm(command, parms, 3, out eventsPerReply)) {

					// check if list type is valid
					if (listType >= MinListType && listType <= MaxListType) {

						// send event list information message
						SendEventList(stream, requestId, deviceId, listType, eventsPerReply);
					}
				}
			}


			////////  set the command log level

			else if (command == "FACL") {

				// get message parameters
				int logLevel = 0;
				if (ParseParm(command, parms, 0, out requestId) && ParseParm(command, parms, 1, out deviceId) && ParseParm(command, parms, 2, out logLevel)) {

					// check if log level is valid
					if (logLevel >= MinCommandLoglevel && logLevel <= MaxCommandLoglevel) {

						// set the log level, send reply
						FireAlarmTcpLogger.SetCommandLogLevel(logLevel);
						SendCommandLoglevelReply(stream, requestId, deviceId);
					}
				}
			}


			////////  set the device log level

			else if (command == "FADL") {

				// get message parameters
				int logLevel = 0;
				if (ParseParm(command, parms, 0, out requestId) && ParseParm(command, parms, 1, out deviceId) && ParseParm(command, parms, 2, out logLevel)) {

					// check if log level is valid
					if (logLevel >= MinDeviceLoglevel && logLevel <= MaxDeviceLoglevel) {

						// set the log level, send reply
						FireAlarmTcpLogger.SetDeviceLogLevel(fireAlarmLib, logLevel);
						SendDeviceLoglevelReply(stream, requestId, deviceId);
					}
				}
			}


			////////  unrecognized command

			else {
				FireAlarmTcpLogger.LogInfo("unrecognized command: {0}", command);
			}
		}



		////////  parse parameter, return TRUE if legal, FALSE if not

		private bool ParseParm(string command, string[] parms, int idx, out int value) {

			value = 0;
			// The length check comes first, so a missing parameter is reported instead of indexed.
			// On failure value is 0.
			bool valid = (idx < parms.Length && int.TryParse(parms[idx], out value));
			if (!valid) {
				FireAlarmTcpLogger.LogInfo("{0}: missing or invalid parameter [{1}]", command, idx);
			}

			return valid;
		}
		




		////////  send device version information message

		private void SendVersionInfo(NetworkStream stream, int requestId) {

			// create response message
			MessageUtils.MessageString msg = new MessageUtils.MessageString("favi");
			// The first group echoes the request id; the second holds the library version, then
			// the program version.
			msg.AddField<int>(requestId, false);
			msg.AddField<string>(AD300A.FireAlarm.Version, true);
			msg.AddField<string>(FireAlarmTcp.Version, false);

			msg.Send(stream);
		}

		
		////////  send device connection status information message

		private void SendDeviceConnectionStatus(NetworkStream stream, int requestId, int deviceId) {

			int isConnected = fireAlarmLib.LineIsAlive ? 1 : 0;

			// create response message
			MessageUtils.MessageString msg = new MessageUtils.MessageString("facs");
			msg.AddField<int>(requestId, false);
			msg.AddField<int>(deviceId, false);
			msg.AddField<int>(isConnected, true);

			msg.Send(stream);
		}

		
		////////  send device information message

		private void SendDeviceInformation(NetworkStream stream, int requestId, int deviceId) {

			bool isConnected = fireAlarmLib.LineIsAlive;
			// '-' fills both fields while the line is down.
			string devName = isConnected ? "AD300A" : "-";
			string devDescription = isConnected ? "n/a" : "-";

			// create response message
			MessageUtils.MessageString msg = new MessageUtils.MessageString("fadi");
			msg.AddField<int>(requestId, false);
			msg.AddField<int>(deviceId, false);
			msg.AddField<string>(devName, true);
			msg.AddField<string>(devDescription, false);

			msg.Send(stream);
		}
		

		////////  send event list size message

		private void SendEventListInformation(NetworkStream stream, int requestId, int deviceId) {

			int totalCount = fireAlarmLib.TotalEventCount;
			int unreadCount = fireAlarmLib.UnreadEventCount;
			int resetCount = fireAlarmLib.ResetEventCount;
			int didEventsLost = (fireAlarmLib.DidLoseEvents) ? 1 : 0;

			// create response message
			MessageUtils.MessageString msg = new MessageUtils.MessageString("faei");
			msg.AddField<int>(requestId, false);
			msg.AddField<int>(deviceId, false);
			msg.AddField<int>(totalCount, true);
			msg.AddField<int>(unreadCount, false);
			msg.AddField<int>(resetCount, false);
			msg.AddField<int>(didEventsLost, false);

			msg.Send(stream);
		}

		
		////////  send event list message

		private void SendEventList(NetworkStream stream, int requestId, int deviceId, int listType, int eventsPerReply) {

			// get the events
			AD300A.Event[] events = null;
			// List types: 2 is events since reset, 1 is unread, 0 is all. HandleMessage has
			// already limited the type to 0..2.
			if (listType == 2) {
				events = fireAlarmLib.GetEventsFromReset();
			}
			else if (listType == 1) {
				events = fireAlarmLib.GetUnreadEvents();
			}
			else {
				events = fireAlarmLib.GetAllEvents();
			}

			// at least one event per reply
			if (eventsPerReply < 1) {
				eventsPerReply = 1;
			}

			// send them to the client as a series of response messages
			int eventsRemaining = events.Length;
			int eventIndex = 0;
			// An empty list sends no fage reply at all. Example: 5 events at 2 per reply gives
			// three replies with index/count/remaining 0/2/3, 2/2/1 and 4/1/0; remaining 0 marks
			// the last.
			while (eventsRemaining > 0) {

				int eventsThisReply = (eventsRemaining <= eventsPerReply) ? eventsRemaining : eventsPerReply;
				eventsRemaining -= eventsThisReply;

				// create response message
				MessageUtils.MessageString msg = new MessageUtils.MessageString("fage");
				msg.AddField<int>(requestId, false);
				msg.AddField<int>(deviceId, false);
				msg.AddField<int>(listType, false);
				msg.AddField<int>(eventIndex, false);
				msg.AddField<int>(eventsThisReply, false);
				msg.AddField<int>(eventsRemaining, false);
				// This must match the 11 fields AddEventRecord writes per event.
				msg.AddField<int>(11, false);		// fields per event

				// add event records to the response message
				while (eventsThisReply-- > 0) {
					
					AddEventRecord(msg, events[eventIndex]);	// add pertinent event locations, etc, as event record
					eventIndex++;
				}

				msg.Send(stream);
			}
		}

		

		////////	add event info to message

		private void AddEventRecord(MessageUtils.MessageString msg, AD300A.Event evt) {

			int eventType = 0;
			// Event types not listed here go out as 0.
			if (evt.etype == AD300A.Event.ETypes.Fault) eventType = 1;		// 'fault'
			else if (evt.etype == AD300A.Event.ETypes.Pretest) eventType = 2;		// 'pretest'
			else if (evt.etype == AD300A.Event.ETypes.Alarm) eventType = 3;		// 'alarm'
			else if (evt.etype == AD300A.Event.ETypes.PSU) eventType = 4;		// 'psu'
			else if (evt.etype == AD300A.Event.ETypes.General) eventType = 5;		// 'general'
			else if (evt.etype == AD300A.Event.ETypes.AddCSC) eventType = 100;		// 'add csc'
			else if (evt.etype == AD300A.Event.ETypes.AddRemoteMimic) eventType = 101;		// 'add remote mimic'
			else if (evt.etype == AD300A.Event.ETypes.AddRemoteControl) eventType = 102;		// 'add remote control'
			else if (evt.etype == AD300A.Event.ETypes.AddPSU) eventType = 103;		// 'add psu'
			else if (evt.etype == AD300A.Event.ETypes.AddAnalogue) eventType = 104;		// 'add analogue module'

			byte[] desc1 = evt.desc1;
			byte[] desc2 = evt.desc2;
			// Base64 output holds no ',' or ';', so raw description bytes cannot break field
			// splitting. '-' stands for null or empty.
			string desc1String = (desc1 == null || desc1.Length == 0) ? "-" : Convert.ToBase64String(desc1);
			string desc2String = (desc2 == null || desc2.Length == 0) ? "-" : Convert.ToBase64String(desc2);

			string timestampString = null;
			try {
				// Dashes instead of ':' keep the value a single field. A formatting failure sends
				// '-'.
				timestampString = evt.timestamp.ToString("yyyy-MM-dd-HH-mm-ss-fff");
			}
			catch (Exception) {
				timestampString = "-";
			}

			// This is the time the reply is built, not when the device reported the event.
			string timestampReceivedString = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff");

			// Each event record opens a new ';' group.
			msg.AddField<int>(eventType, true);
			msg.AddField<byte>(evt.central, false);
			msg.AddField<byte>(evt.loop, false);
			msg.AddField<byte>(evt.zone, false);
			msg.AddField<byte>(evt.address, false);
			msg.AddField<string>(timestampString, false);
			msg.AddField<string>(timestampReceivedString, false);
			msg.AddField<byte>(evt.value, false);
			msg.AddField<int>(0, false);			// latched state
			msg.AddField<string>(desc1String, false);
			msg.AddField<string>(desc2String, false);
		}

		
		////////  send DATA log level change response message

		private void SendCommandLoglevelReply(NetworkStream stream, int requestId, int deviceId) {

			// create response message
			MessageUtils.MessageString msg = new MessageUtils.MessageString("facl");
			msg.AddField<int>(requestId, false);
			msg.AddField<int>(deviceId, false);

			msg.Send(stream);
		}
		
		
		////////  send device log level change response message

		private void SendDeviceLoglevelReply(NetworkStream stream, int requestId, int deviceId) {

			// create response message
			MessageUtils.MessageString msg = new MessageUtils.MessageString("fadl");
			msg.AddField<int>(requestId, false);
			msg.AddField<int>(deviceId, false);

			msg.Send(stream);
		}

	}		// end of class MessageHandler
}
