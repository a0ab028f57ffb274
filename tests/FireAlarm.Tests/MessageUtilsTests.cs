using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FireAlarmTcp;
using Xunit;

namespace FireAlarm.Tests
{
    public class MessageUtilsTests
    {
        [Fact]
        public void RxMessageBuilderGivesEachLineOnceAndDropsAnOverLongLine()
        {
            var builder = new MessageUtils.RxMessageBuilder(8);
            var lines = new List<string>();
            foreach (byte b in Encoding.ASCII.GetBytes("FAVI,7\r\nFAVI,123456\nPONG\n"))
            {
                byte[] line = builder.AddByte(b);
                if (line != null)
                    lines.Add(Encoding.ASCII.GetString(line));
            }

            Assert.Equal(new[] { "FAVI,7", "PONG" }, lines);
        }

        [Fact]
        public void CheckMessageRefusesAnEmptyLineAndANonPrintableByte()
        {
            Assert.True(MessageUtils.CheckMessage(Encoding.ASCII.GetBytes("FAGE,8,0,0,10")));
            Assert.False(MessageUtils.CheckMessage(new byte[0]));
            Assert.False(MessageUtils.CheckMessage(new byte[] { (byte)'F', 0x07, (byte)'A' }));
        }

        [Fact]
        public void ParsedMessageSplitsCommandAndParametersOverBothSeparators()
        {
            var parsed = new MessageUtils.ParsedMessage(Encoding.ASCII.GetBytes("favi,7;1.0.0.0,3"));
            Assert.Equal("favi", parsed.command);
            Assert.Equal(new[] { "7", "1.0.0.0", "3" }, parsed.parameters);

            Assert.Empty(new MessageUtils.ParsedMessage(Encoding.ASCII.GetBytes("PONG")).parameters);
        }

        [Fact]
        public void MessageStringSendsTheExactLine()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (TcpClient server = listener.AcceptTcpClient())
                {
                    var msg = new MessageUtils.MessageString("favi");
                    msg.AddField<int>(7, false);
                    msg.AddField<string>("1.0.0.0", true);
                    msg.AddField<string>("3", false);
                    Assert.True(msg.Send(server.GetStream()));

                    var buffer = new byte[64];
                    int count = client.GetStream().Read(buffer, 0, buffer.Length);
                    Assert.Equal("favi,7;1.0.0.0,3\n", Encoding.ASCII.GetString(buffer, 0, count));
                }
            }
            listener.Stop();
        }
    }
}
