using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AD300A;
using AD300A_NIC;

namespace FireAlarm.Tests
{
    public static class NicStandInExtensions
    {
        /// <summary>
        /// Takes the received packets up to the ack of the sent packet (the one with its number) and returns it.
        /// </summary>
        public static Packet AckOf(this NicStandIn nic, Packet sent)
        {
            Packet packet;
            while (nic.Received.TryTake(out packet, 5000))
            {
                if (packet.buffer[Packet.idx_type] == (byte)Packet.MsgTypes.Ack && packet.buffer[Packet.idx_number] == sent.buffer[Packet.idx_number])
                    return packet;
            }
            throw new TimeoutException("no ack of packet " + sent);
        }

        /// <summary>
        /// Returns when the library has handled all that was sent before (it acks an event before it keeps it).
        /// </summary>
        public static void Sync(this NicStandIn nic)
        {
            nic.AckOf(nic.SendIndividual(Packet.ICodes.StatusCheck));
        }
    }

    /// <summary>
    /// The stand-in playing the device, checking the line every second as its program does, the FireAlarmTcp
    /// program started as a process against it, and one client connected to the program.
    /// </summary>
    public sealed class Gateway : IDisposable
    {
        public readonly NicStandIn Nic = new NicStandIn(0, 3);
        public readonly ProgramProcess Program;
        public readonly int Port;
        private TcpClient client;
        private StreamReader reader;

        public Gateway(params string[] options)
        {
            Nic.StartStatusChecks(1000);
            var probe = new TcpListener(IPAddress.Any, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Program = new ProgramProcess(new[] { "--server_port", Port.ToString(), "--fa_device_port", Nic.Port.ToString() }.Concat(options).ToArray());
            Program.WaitForLine("TCP server listening");
            if (!Nic.WaitForConnection(10000))
                throw new TimeoutException("the library did not connect to the stand-in");
            Connect();
        }

        /// <summary>
        /// Ends the client's connection and connects a new client, which the program serves after the ones waiting.
        /// </summary>
        public void Reconnect()
        {
            client.Dispose();
            Connect();
        }

        private void Connect()
        {
            client = new TcpClient();
            client.Connect(IPAddress.Loopback, Port);
            client.ReceiveTimeout = 10000;
            reader = new StreamReader(client.GetStream(), Encoding.ASCII);
        }

        public string ReadLine()
        {
            return reader.ReadLine();
        }

        public void Send(string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The next line from the program that is not a keepalive 'ping'.
        /// </summary>
        public string Reply()
        {
            string line;
            do
                line = reader.ReadLine();
            while (line == "ping");
            return line;
        }

        public string Request(string line)
        {
            Send(line);
            return Reply();
        }

        public void Dispose()
        {
            client.Dispose();
            Program.Dispose();
        }
    }
}
