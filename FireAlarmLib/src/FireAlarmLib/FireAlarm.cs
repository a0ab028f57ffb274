using System;
using System.Collections.Generic;
using System.Net;

namespace AD300A
{
    /// <summary>
    /// Public entry point. It starts monitoring in the constructor and must be disposed to stop it.
    /// </summary>
    public class FireAlarm : IDisposable
    {
        public enum LogModes { None, RxButStatus, RxTx, AllNet };

        private Monitor monitor = null;
        private EventList eventList = null;
        private PacketLog packetLog = null;

        /// <summary>
        /// Version of this library.
        /// </summary>
        public static string Version
        {
            get { return typeof(FireAlarm).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>
        /// TRUE if the line is supposed to be alive.
        /// </summary>
        public bool LineIsAlive
        {
            get { return monitor.LineIsAlive(); }
        }

        /// <summary>
        /// Count of all saved events. May be lower than the limit.
        /// </summary>
        public int TotalEventCount
        {
            get { return eventList.GetTotalCount(); }
        }

        /// <summary>
        /// Count of events saved since the last call to either <see cref="GetAllEvents"/>,
        /// <see cref="GetUnreadEvents"/> or <see cref="GetEventsFromReset"/>.
        /// </summary>
        public int UnreadEventCount
        {
            get { return eventList.GetUnreadCount(); }
        }

        /// <summary>
        /// Count of events from the last reset.
        /// </summary>
        public int ResetEventCount
        {
            get { return eventList.GetResetCount(); }
        }

        /// <summary>
        /// TRUE if at least one event was lost because a call to <see cref="GetAllEvents"/>,
        /// <see cref="GetUnreadEvents"/> or <see cref="GetEventsFromReset"/> did not read
        /// all saved events in time.
        /// </summary>
        public bool DidLoseEvents
        {
            get { return eventList.DidLoseEvents(); }
        }

        /// <summary>
        /// TRUE if at least one packet was lost because a call to <see cref="GetLoggedPackets"/>
        /// did not read all saved packets in time.
        /// </summary>
        public bool DidLogLosePackets
        {
            get { return packetLog.DidLosePackets(); }
        }

        bool disposed = false;

        /// <summary>
        /// Creates an object that monitors the alarm line and saves events from it.
        /// </summary>
        /// <param name="config">Configuration. Keys are case-sensitive.</param>
        public FireAlarm(Dictionary<string, string> config) {
            // Keys are case-sensitive and each value must fall in the range given. The server
            // program checks the same ranges before it builds this dictionary.
            IPAddress tcpAddress = Utils.GetConfigIpAddress(this, "tcpAddress", config);
            int tcpPort = Utils.GetConfigInt(this, "tcpPort", config, 1, 65535);
            int myFireNetAddress = Utils.GetConfigInt(this, "myFireNetAddress", config, 1, 32);
            int aliveTimeoutSeconds = Utils.GetConfigInt(this, "aliveTimeoutSeconds", config, 10, 600);
            int eventListSize = Utils.GetConfigInt(this, "eventListSize", config, 1, 100000);
            int packetLogSize = Utils.GetConfigInt(this, "packetLogSize", config, 1, 100000);

            // Both stores are handed to the monitor, so they must exist before it is built and
            // started.
            eventList = new EventList(eventListSize);
            packetLog = new PacketLog(packetLogSize);
            
            monitor = new Monitor(tcpAddress, tcpPort, myFireNetAddress, aliveTimeoutSeconds, eventList, packetLog, System.Threading.Thread.CurrentThread);
            monitor.Start();
        }

        /// <summary>
        /// The finalizer passes false, so the monitor is not touched, because other managed objects
        /// may already have been finalized.
        /// </summary>
        ~FireAlarm() {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public Event[] GetAllEvents() {
            return eventList.GetAllEvents();
        }

        public Event[] GetUnreadEvents()
        {
            return eventList.GetUnreadEvents();
        }

        public Event[] GetEventsFromReset()
        {
            return eventList.GetEventsFromReset();
        }

        public void SetLogMode(LogModes logMode) {
            if(monitor != null)
                monitor.SetLogMode(logMode);
        }

        public Packet[] GetLoggedPackets() {
            return packetLog.GetUnreadPackets();
        }

        /// <summary>
        /// After the first call, further calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing) {
                    monitor.Stop();
                }

                disposed = true;
            }
        }
    }
}
