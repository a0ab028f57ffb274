using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AD300A;
using Xunit;

namespace FireAlarm.Tests
{
    /// <summary>
    /// The FireAlarmTcp program as users start it, with the stand-in as the device and a line client.
    /// </summary>
    public class ProgramTests
    {
        [Theory]
        [InlineData("--help", " --server_port <port>")]
        [InlineData("--server_port 80", "--server_port: valid range is 1024..65535")]
        public void CommandLineThatDoesNotRunPrintsWhyAndStops(string args, string expected)
        {
            using (var program = new ProgramProcess(args.Split(' ')))
            {
                Assert.True(program.HasExited(15000));
                Assert.Contains(expected, program.Output);
                Assert.DoesNotContain("started FireAlarm library", program.Output);
            }
        }

        [Fact]
        public void ClientGetsPingsAndIsDisconnectedWhenSilent()
        {
            using (var gateway = new Gateway("--ping_interval", "1", "--server_timeout", "3"))
            {
                var watch = Stopwatch.StartNew();
                Assert.Equal("ping", gateway.ReadLine());
                Assert.Equal("ping", gateway.ReadLine());
                Assert.InRange(watch.ElapsedMilliseconds, 0, 2500);

                while (gateway.ReadLine() == "ping") { }
                Assert.InRange(watch.ElapsedMilliseconds, 2500, 9000);
                gateway.Program.WaitForLine("client 1 disconnected");
            }
        }

        [Fact]
        public void ClientThatDropsAtOnceLeavesTheNextOneServed()
        {
            using (var gateway = new Gateway())
            {
                var dropped = new TcpClient { LingerState = new LingerOption(true, 0) };
                dropped.Connect(IPAddress.Loopback, gateway.Port);
                dropped.Close();
                gateway.Reconnect();

                Assert.Equal("favi,1;" + AD300A.FireAlarm.Version + ",3", gateway.Request("FAVI,1"));
                gateway.Program.WaitForLine("client 2 disconnected");
            }
        }

        [Fact]
        public void FaviGivesTheVersions()
        {
            using (var gateway = new Gateway())
                Assert.Equal("favi,7;" + AD300A.FireAlarm.Version + ",3", gateway.Request("FAVI,7"));
        }

        [Fact]
        public void FacsGivesTheLineState()
        {
            using (var gateway = new Gateway())
                Assert.Equal("facs,1,0;1", gateway.Request("FACS,1,0"));
        }

        [Fact]
        public void FadiGivesTheDevice()
        {
            using (var gateway = new Gateway())
                Assert.Equal("fadi,2,0;AD300A,n/a", gateway.Request("FADI,2,0"));
        }

        [Fact]
        public void FaeiGivesTheEventCounts()
        {
            using (Gateway gateway = WithTwoEvents())
                Assert.Equal("faei,3,0;2,2,2,0", gateway.Request("FAEI,3,0"));
        }

        [Fact]
        public void FageSendsEachListInRepliesOfTheAskedSize()
        {
            using (Gateway gateway = WithTwoEvents())
            {
                string[] first = gateway.Request("FAGE,8,0,1,1").Split(';');
                string[] second = gateway.Reply().Split(';');
                Assert.Equal("fage,8,0,1,0,1,1,11", first[0]);
                Assert.Equal("fage,8,0,1,1,1,0,11", second[0]);
                string[] alarm = first[1].Split(',');
                Assert.Equal(new[] { "3", "1", "2", "3", "4" }, alarm[..5]);
                Assert.Matches(@"^\d{4}-\d\d-\d\d-\d\d-\d\d-00-000$", alarm[5]);
                Assert.Equal(new[] { "5", "0", Base64("Kitchen"), Base64("Smoke detector 4") }, alarm[7..]);
                Assert.Equal(new[] { "1", "2", "1", "7", "9" }, second[1].Split(',')[..5]);
                Assert.EndsWith("," + Base64("Hall") + ",-", second[1]);

                Assert.StartsWith("fage,9,0,0,0,2,0,11;3,1,2,3,4,", gateway.Request("FAGE,9,0,0,10"));
                Assert.StartsWith("fage,10,0,2,0,2,0,11;3,", gateway.Request("FAGE,10,0,2,10"));
            }
        }

        [Fact]
        public void FaclSetsTheCommandLogLevel()
        {
            using (var gateway = new Gateway())
            {
                Assert.Equal("facl,4,0", gateway.Request("FACL,4,0,3"));
                Assert.Equal("favi,5;" + AD300A.FireAlarm.Version + ",3", gateway.Request("FAVI,5"));
                gateway.Program.WaitForLine("<-- 46-41-56-49-2C-35");
            }
        }

        [Fact]
        public void FadlSetsTheDeviceLogLevel()
        {
            using (var gateway = new Gateway())
            {
                Assert.Equal("fadl,5,0", gateway.Request("FADL,5,0,3"));
                gateway.Program.WaitForLine("pkt: A5-53-03-01-00-1A-00");
            }
        }

        [Fact]
        public void BadRequestsGetNoReplyAndALoggedLine()
        {
            using (var gateway = new Gateway())
            {
                gateway.Send("FACS,1");
                gateway.Send("FACS,x,0");
                gateway.Send("BOGUS,1");
                Assert.Equal("favi,6;" + AD300A.FireAlarm.Version + ",3", gateway.Request("FAVI,6"));

                gateway.Program.WaitForLine("FACS: missing or invalid parameter [1]");
                gateway.Program.WaitForLine("FACS: missing or invalid parameter [0]");
                gateway.Program.WaitForLine("unrecognized command: BOGUS");
            }
        }

        /// <summary>
        /// A gateway whose stand-in has sent an alarm and a fault, both handled by the program's library.
        /// </summary>
        private static Gateway WithTwoEvents()
        {
            var gateway = new Gateway();
            gateway.Nic.SendEvent(Packet.ICodes.Alarm, 1, 2, 3, 4, 1, 5, "Kitchen", "Smoke detector 4");
            gateway.Nic.SendEvent(Packet.ICodes.Fault, 2, 1, 7, 9, 2, 0, "Hall", "");
            gateway.Nic.Sync();
            return gateway;
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(text));
        }
    }
}
