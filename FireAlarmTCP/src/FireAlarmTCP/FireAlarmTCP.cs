/*
 * Starts a TCP server that lets network clients reach a FireAlarm device library. Main parses
 * command-line options into static fields and sets the logging level. It then builds the library
 * from those settings and hands it to a FireAlarmTcpServer, which runs until it returns or throws.
 * ReadCommandLineArgs must run before StartFireAlarmLib and MainTask, because both read the fields
 * it fills. StringToInt range-checks the numeric options, and device-side options keep their
 * original text because the library takes a string dictionary. Main disposes the library in a
 * finally block after normal exit, a logged server exception or a return in its try block.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace FireAlarmTcp {
	////////	FireAlarm TCP server host program

	class FireAlarmTcp {

		////////	constants
		public const string ProgName = "FireAlarmTcp";

		private const int DefaultServerPort = 7010;
		private const int DefaultReadTimeoutS = 30;
		private const string DefaultDeviceIp = "127.0.0.1";
		/// <summary>
		/// Device-side defaults are strings because they go unchanged into the parameter dictionary
		/// passed to the library constructor.
		/// </summary>
		private const string DefaultDevicePort = "10001";
		private const string DefaultMyFireNetAddress = "3";
		private const string DefaultDeviceTimeoutS = "30";
		private const string DefaultEventListSize = "1000";
		private const string DefaultPacketLogSize = "1000";
		private const int DefaultPingIntervalS = 8;
		private const int DefaultCommandLogLevel = (int) FireAlarmTcpLogger.CommandLogLevel.Info;
		private const int DefaultDeviceLogLevel = (int) AD300A.FireAlarm.LogModes.None;

		/// <summary>
		/// Inclusive ranges enforced by StringToInt; e.g. --server_port 80 is rejected with "valid
		/// range is 1024..65535" and the program exits.
		/// </summary>
		private const int MinServerPort = 1024;
		private const int MaxServerPort = 65535;
		private const int MinReadTimeoutS = 1;
		private const int MaxReadTimeoutS = 10 * 60;
		private const int MinDevicePort = 1;
		private const int MaxDevicePort = 65535;
		private const int MinFireNetAddress = 1;
		private const int MaxFireNetAddress = 32;
		private const int MinDeviceTimeoutS = 10;
		private const int MaxDeviceTimeoutS = 10 * 60;
		private const int MinEventListSize = 1;
		private const int MaxEventListSize = 100000;
		private const int MinPacketLogSize = 1;
		private const int MaxPacketLogSize = 100000;
		private const int MinCommandLogLevel = (int) FireAlarmTcpLogger.CommandLogLevel.Errors;
		private const int MaxCommandLogLevel = (int) FireAlarmTcpLogger.CommandLogLevel.Raw;
		private const int MinPingIntervalS = 1;
		private const int MaxPingIntervalS = 60;
		private const int MinDeviceLogLevel = (int) AD300A.FireAlarm.LogModes.None;
		private const int MaxDeviceLogLevel = (int) AD300A.FireAlarm.LogModes.AllNet;

		public static readonly string Version = "3";

		/// <summary>
		/// Run settings start at the defaults, are overwritten by ReadCommandLineArgs, and are then
		/// read by StartFireAlarmLib, Main's run-options log line and MainTask.
		/// </summary>
		private static int serverPort = DefaultServerPort;
		private static int readTimeoutS = DefaultReadTimeoutS;
		private static string deviceIp = DefaultDeviceIp;
		private static string devicePort = DefaultDevicePort;
		private static string myFireNetAddress = DefaultMyFireNetAddress;
		private static string deviceTimeoutS = DefaultDeviceTimeoutS;
		private static string eventListSize = DefaultEventListSize;
		private static string packetLogSize = DefaultPacketLogSize;
		private static int pingIntervalS = DefaultPingIntervalS;
		private static int commandLogLevel = DefaultCommandLogLevel;
		private static int deviceLogLevel = DefaultDeviceLogLevel;


		////////	command usage string
		private static string usage =

			"options [defaults]:\n" +
			" --server_port <port>" + "              port number of this server [" + DefaultServerPort + "]\n" +
			" --server_timeout <timeout_s>" + "      client disconnection timeout [" + DefaultReadTimeoutS + "]\n" +

			" --fa_device_ip <ip>" + "               IP of FireAlarm device [" + DefaultDeviceIp + "]\n" +
			" --fa_device_port <port>" + "           port number of FireAlarm device [" + DefaultDevicePort + "]\n" +
			" --my_firenet_address <address>" + "    address of this server on FireNet [" + DefaultMyFireNetAddress + "]\n" +
			" --device_timeout <timeout_s>" + "      device keepalive timeout [" + DefaultDeviceTimeoutS + "]\n" +
			" --event_list_size <count>" + "         size of device event list [" + DefaultEventListSize + "]\n" +
			" --packet_log_size <count>" + "         size of device packet log list [" + DefaultPacketLogSize + "]\n" +

			" --ping_interval <interval_s>" + "      time between keepalive 'ping' [" + DefaultPingIntervalS + "]\n" +
			" --command_log_level <level>" + "       command logging level [" + DefaultCommandLogLevel + "]\n" +
			" --device_log_level <level>" + "        device packet logging level [" + DefaultDeviceLogLevel + "]\n" +

			" --help" + "                            show this help";



		
		////////	main program

		public static void Main(string[] args) {
			// Printed before option parsing, so it appears even for --help or a bad option.
			Console.WriteLine("FireAlarm TCP Server v{0}, --help for options", Version);

			// read the command-line options
			if (!ReadCommandLineArgs(args)) {
				// Help was requested or an option failed; nothing has been started yet, so there
				// is nothing to dispose.
				return;
			}

			// set the logging level
			FireAlarmTcpLogger.SetCommandLogLevel(commandLogLevel);

			// print the run options
			string runInfo = "(server_port={0}, server_timeout={1}, fa_device_ip={2}, fa_device_port={3}, " + "my_firenet_address={4}, device_timeout={5}, event_list_size={6}, packet_log_size={7}, " + "ping_interval={8})";
			// Only written when the command log level is above Errors, so --command_log_level 0
			// suppresses it.
			FireAlarmTcpLogger.LogInfo(runInfo, serverPort, readTimeoutS, deviceIp, devicePort, myFireNetAddress, deviceTimeoutS, eventListSize, packetLogSize, pingIntervalS);

			// startup the FireAlarm library
			AD300A.FireAlarm fireAlarmLib = StartFireAlarmLib();

			// run until program exitted
			try {
				// Null means the library constructor threw ApplicationException; returning here
				// still runs the finally, which skips Dispose for null.
				if (fireAlarmLib == null) {
					FireAlarmTcpLogger.LogError("cannot start FireAlarm interface library");
					return;
				}
				else {
					FireAlarmTcpLogger.LogInfo("started FireAlarm library v{0}", AD300A.FireAlarm.Version);

					// set startup log level
					FireAlarmTcpLogger.SetDeviceLogLevel(fireAlarmLib, deviceLogLevel);
				}

				// Blocks while the server runs; it comes back only if the listener could not start
				// or the server threw.
				MainTask(fireAlarmLib);
			}
			finally {
				if (fireAlarmLib != null) fireAlarmLib.Dispose();
			}
		}

		


		////////	main task

		private static void MainTask(AD300A.FireAlarm fireAlarmLib) {

			try {
				FireAlarmTcpServer server = new FireAlarmTcpServer();
				server.Run(fireAlarmLib, serverPort, readTimeoutS, pingIntervalS);
			}
			catch (Exception e) {
				// Exceptions are logged, not rethrown, so Main still reaches its finally and
				// disposes the library.
				FireAlarmTcpLogger.LogError("FireAlarm TCP Server exception:\n{0}", e);
			}
		}
		

		////////	initialise the FireAlarm library interface, create log text files

		private static AD300A.FireAlarm StartFireAlarmLib() {

			Dictionary<string, string> parms = new Dictionary<string, string>() {
				{ "tcpAddress",			deviceIp },
				{ "tcpPort",			devicePort },
				{ "myFireNetAddress",	myFireNetAddress },
				{ "aliveTimeoutSeconds", deviceTimeoutS },
				{ "eventListSize",		eventListSize },
				{ "packetLogSize",		packetLogSize }
			};

			// try to start the device interface library
			AD300A.FireAlarm interfaceLib = null;
			// Only ApplicationException becomes a null result; any other exception from the
			// constructor propagates out of this method and out of Main, whose try block has not
			// yet been entered.
			try {
				interfaceLib = new AD300A.FireAlarm(parms);
			}
			catch (ApplicationException) {
				interfaceLib = null;
			}

			return interfaceLib;
		}



		////////	read command-line arguments, return TRUE if all in range; if error, try to print a
		////////	helpful message to console

		private static bool ReadCommandLineArgs(string[] args) {

			bool okay = true;
			int argCount = args.Length;
			int result;
			int argNum = 0;

			// Stops at the first failure. Each value-taking option also needs a following
			// argument; if it comes last (e.g. args ending in --server_port), its test fails and
			// the unmatched-option branch reports it.
			while (okay && argNum < argCount) {
				string arg = args[argNum];

				// parse 'server_port' option
				if (arg == "--server_port" && argNum < argCount-1) {
					argNum++;
					okay = StringToInt(arg, args[argNum], MinServerPort, MaxServerPort, out serverPort);
				}

				// parse 'server_timeout' option
				else if (arg == "--server_timeout" && argNum < argCount-1) {
					argNum++;
					okay = StringToInt(arg, args[argNum], MinReadTimeoutS, MaxReadTimeoutS, out readTimeoutS);
				}

				// parse 'FA device ip' option
				else if (arg == "--fa_device_ip" && argNum < argCount-1) {
					argNum++;
					deviceIp = args[argNum];
				}

				// parse 'FA device port' option
				else if (arg == "--fa_device_port" && argNum < argCount-1) {
					argNum++;
					// The parsed int is used only to check the range; the original text is what
					// gets stored for the library.
					okay = StringToInt(arg, args[argNum], MinDevicePort, MaxDevicePort, out result);
					devicePort = args[argNum];
				}

				// parse 'my firenet address' option
				else if (arg == "--my_firenet_address" && argNum < argCount-1) {
					argNum++;
					okay = StringToInt(arg, args[argNum], MinFireNetAddress, MaxFireNetAddress, out result);
					myFireNetAddress = args[argNum];
				}

				// parse 'device timeout' option
				else if (arg == "--device_timeout" && argNum < argCount-1) {
					argNum++;
					okay = StringToInt(arg, args[argNum], MinDeviceTimeoutS, MaxDeviceTimeoutS, out result);
					deviceTimeoutS = args[argNum];
				}

				// parse 'event_list_size' option
				else if (arg == "--event_list_size" && argNum < argCount-1) {
					argNum++;
					okay = StringToInt(arg, args[argNum], MinEventListSize, MaxEventListSize, out result);
					eventListSize = args[argNum];
				}

				// parse 'packet_log_size' option
				else if (arg == "--packet_log_size" && argNum < argCount-1) {
					argNum++;
					okay = StringToInt(arg, args[argNum], MinPacketLogSize, MaxPacketLogSize, out result);
					packetLogSize = args[argNum];
				}

				// parse 'ping_interval' option
				else if (arg == "--ping_interval" && argNum < argCount-1) {
					argNum++;
					okay = StringToInt(arg, args[argNum], MinPingIntervalS, MaxPingIntervalS, out result);
					pingIntervalS = result;
				}

				// parse 'command_log_level' option
				else if (arg == "--command_log_level" && argNum < argCount-1) {
					argNum++;
					okay = StringToInt(arg, args[argNum], MinCommandLogLevel, MaxCommandLogLevel, out result);
					commandLogLevel = result;
				}

				// parse 'device_log_level' option
				else if (arg == "--device_log_level" && argNum < argCount-1) {
					argNum++;
					okay = StringToInt(arg, args[argNum], MinDeviceLogLevel, MaxDeviceLogLevel, out result);
					deviceLogLevel = result;
				}

				// print help message and exit
				else if (arg == "--help") {
					Console.WriteLine(usage);
					// Returning false makes Main exit after the usage text; break skips any
					// remaining arguments.
					okay = false;
					break;
				}

				// parameter not recognised, print error and exit
				else if (okay) {
					Console.WriteLine("invalid option or missing / invalid value: {0}", arg);
					okay = false;
				}

				// Steps past the option; value-taking options have already advanced once, so
				// [--server_port, 8000] moves argNum from 0 to 2 and ends the loop.
				argNum++;
			}

			return okay;
		}



		////////	parse string to int value, return TRUE if legal, FALSE if illegal, printing 
		////////	message to console for parse error - but don't modify result value at all if there's 
		////////	a problem

		private static bool StringToInt(string info, string s, int minVal, int maxVal, out int result) {

			bool valid = false;

			// TryParse fails on empty, non-numeric or beyond-int text such as 99999999999, which
			// prints "invalid value".
			if (!int.TryParse(s, out result)) {
				Console.WriteLine("{0}: invalid value", info);
			}
			else if (result < minVal || result > maxVal) {
				// Bounds are inclusive: with 1..32, 32 passes and 33 prints the range message.
				Console.WriteLine("{0}: valid range is {1}..{2}", info, minVal, maxVal);
			}
			else {
				valid = true;
			}

			return valid;
		}

	}
}
