/*
 * Runs a background thread that keeps a TCP connection to the panel open, reads packets from it
 * and hands each one, with the stream, to a protocol handler. Settings, the requested log mode and
 * the stop flag are volatile fields shared between the creating thread and the loop. Start must be
 * called before Stop, which sets the flag and waits for the loop to close the socket and exit. The
 * loop also ends by itself once the thread that created it has stopped or is aborting. Line
 * liveness is a flag plus a stopwatch that restarts on every SetAlive call.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AD300A
{
    class Monitor
    {
        private const long packetTimeoutMs = 1000;
        private const long TcpCheckMs = 3000;

        private volatile bool stopMonitorThread = false;
        private volatile FireAlarm.LogModes requestedLogMode = FireAlarm.LogModes.None;
        private volatile bool isAlive = false;

        private volatile IPAddress tcpAddress = null;
        private volatile int tcpPort = 0;
        private volatile int myFireNetAddress = 0;
        private volatile int aliveTimeoutSeconds = 0;
        private volatile EventList eventList = null;
        private volatile PacketLog packetLog = null;

        private volatile Stopwatch aliveWatch = new Stopwatch();

        private volatile Thread parentThread = null;
        private Thread monitorThread = null;

        internal Monitor(IPAddress tcpAddress, int tcpPort, int myAddress, int aliveTimeoutSeconds, EventList eventList, PacketLog packetLog, Thread parentThread) {
            this.tcpAddress = tcpAddress;
            this.tcpPort = tcpPort;
            this.myFireNetAddress = myAddress;
            this.aliveTimeoutSeconds = aliveTimeoutSeconds;
            this.eventList = eventList;
            this.packetLog = packetLog;
            this.parentThread = parentThread;
        }

        internal void Start() {
            monitorThread = new Thread(MonitorLoop);
            monitorThread.IsBackground = true;
            monitorThread.Start();
        }

        internal void Stop() {
            stopMonitorThread = true;
            monitorThread.Join();
        }

        internal void SetLogMode(FireAlarm.LogModes logMode) {
            requestedLogMode = logMode;
        }

        internal bool LineIsAlive() {
            return isAlive;
        }

        /// <summary>
        /// Main monitor thread. Passes each received packet to the protocol handler.
        /// Does not return until externally signalled that it should stop.
        /// </summary>
        private void MonitorLoop()
        {
            Stopwatch recheckWatch = new Stopwatch();
            recheckWatch.Start();
            // Converts seconds to milliseconds; the configured range of 10 to 600 gives 10000 to
            // 600000.
            long aliveTimeoutMs = aliveTimeoutSeconds * 1000;
            SetAlive(false);

            Protocol protocol = new Protocol(myFireNetAddress, eventList, packetLog);
            Packet packet = new Packet();

            TcpClient tcp = null;
            bool firstTime = true;

            while (!stopMonitorThread)
            {
                // The log mode is copied in on the loop thread, so a change made through
                // SetLogMode takes effect at the start of the next pass.
                if (requestedLogMode != protocol.LogMode) {
                    protocol.LogMode = requestedLogMode;
                }

                // Every handled packet restarts recheckWatch, so this reconnect attempt runs only
                // after about 3 seconds without a packet, plus up to about a second spent waiting
                // in Receive.
                if (firstTime || recheckWatch.ElapsedMilliseconds > TcpCheckMs) {
                    tcp = EnsureConnection(tcp, tcpAddress, tcpPort);
                    recheckWatch.Restart();
                    firstTime = false;
                }

                if (tcp != null) {
                    try {
                        NetworkStream stream = tcp.GetStream();
                        // Receive waits until a full packet arrives or no data comes for
                        // packetTimeoutMs. GetStream throws InvalidOperationException when the
                        // client is not connected, which is caught below.
                        if (packet.Receive(stream, packetTimeoutMs)) {
                            protocol.HandlePacket(packet, stream);
                            SetAlive(true);
                            recheckWatch.Restart();
                        }
                    }
                    catch (ObjectDisposedException) {
                        SetAlive(false);
                    }
                    catch (InvalidOperationException) {
                        SetAlive(false);
                    }
                }

                // SetAlive restarts aliveWatch even when it sets false. This check therefore fires
                // only after a full timeout with no connection or packet, and again after each
                // further timeout.
                if (aliveWatch.ElapsedMilliseconds > aliveTimeoutMs)
                    SetAlive(false);

                if (parentThread == null || parentThread.ThreadState == System.Threading.ThreadState.Stopped || parentThread.ThreadState == System.Threading.ThreadState.AbortRequested || parentThread.ThreadState == System.Threading.ThreadState.Aborted)
                    stopMonitorThread = true;

                Thread.Sleep(1);
            }

            CloseTcp(tcp);
        }

        private TcpClient EnsureConnection(TcpClient tcp, IPAddress address, int port) {
            // Replaces a live connection only when a new one succeeds; a failed attempt keeps the
            // old client in use. A successful connect marks the line alive before any packet
            // arrives.
            if (tcp == null) {
                tcp = OpenTcp(address, port);
                if(tcp != null)
                    SetAlive(true);
            } else {
                try {
                    var newTcp = new TcpClient();
                    newTcp.Connect(address, port);
                    CloseTcp(tcp);
                    tcp = newTcp;
                    SetAlive(true);
                } catch {}
            }

            return tcp;
        }

        private TcpClient OpenTcp(IPAddress address, int port) {
            TcpClient tcp = null;
            try {
                tcp = new TcpClient();
                tcp.Connect(address, port);
            } catch {
                tcp = null;
            }
            return tcp;
        }

        private void CloseTcp(TcpClient tcp) {
            if (tcp != null) {
                try {
                    tcp.GetStream().Close();
                }
                catch {}

                tcp.Close();
            }
        }

        private void SetAlive(bool alive)
        {
            aliveWatch.Restart();

            isAlive = alive;
        }
    }
}
