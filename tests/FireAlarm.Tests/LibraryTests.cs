using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AD300A;
using AD300A_NIC;
using Xunit;

namespace FireAlarm.Tests
{
    /// <summary>
    /// The AD300A library, pointed at the stand-in that plays the panel's network interface.
    /// </summary>
    public class LibraryTests
    {
        private static Dictionary<string, string> Config(int port, int eventListSize)
        {
            return new Dictionary<string, string>
            {
                { "tcpAddress", "127.0.0.1" },
                { "tcpPort", port.ToString() },
                { "myFireNetAddress", "3" },
                { "aliveTimeoutSeconds", "30" },
                { "eventListSize", eventListSize.ToString() },
                { "packetLogSize", "10" }
            };
        }

        private static AD300A.FireAlarm Connect(NicStandIn nic, int eventListSize)
        {
            var fireAlarm = new AD300A.FireAlarm(Config(nic.Port, eventListSize));
            Assert.True(nic.WaitForConnection(5000));
            return fireAlarm;
        }

        private static byte Code(Packet packet)
        {
            return packet.buffer[Packet.idx_code];
        }

        [Theory]
        [InlineData("tcpPort", null)]
        [InlineData("myFireNetAddress", "33")]
        [InlineData("tcpAddress", "panel")]
        public void ConstructorRefusesABadKeyNamingIt(string key, string value)
        {
            Dictionary<string, string> config = Config(10001, 10);
            if (value == null)
                config.Remove(key);
            else
                config[key] = value;

            var e = Assert.Throws<ApplicationException>(() => new AD300A.FireAlarm(config));
            Assert.Contains(key, e.Message);
        }

        [Fact]
        public void LineConnectsAndStatusChecksAreAckedResyncThenOk()
        {
            var nic = new NicStandIn(0, 3);
            using (AD300A.FireAlarm fireAlarm = Connect(nic, 10))
            {
                Packet first = nic.AckOf(nic.SendIndividual(Packet.ICodes.StatusCheck));
                Packet next = nic.AckOf(nic.SendIndividual(Packet.ICodes.StatusCheck));

                Assert.True(fireAlarm.LineIsAlive);
                Assert.Equal((byte)Packet.AckCodes.Resync, Code(first));
                Assert.Equal((byte)Packet.AckCodes.OK, Code(next));
                Assert.Equal(new byte[] { NicStandIn.PanelAddress, 3, 0 }, next.buffer.Skip(Packet.idx_dest).Take(3));
            }
        }

        [Fact]
        public void EventsAreAckedWithTheirDataAndDecoded()
        {
            var nic = new NicStandIn(0, 3);
            using (AD300A.FireAlarm fireAlarm = Connect(nic, 10))
            {
                DateTime now = DateTime.Now;
                Packet alarm = nic.SendEvent(Packet.ICodes.Alarm, 1, 2, 3, 4, 1, 5, "Kitchen", "Smoke detector 4");
                Packet fault = nic.SendEvent(Packet.ICodes.Fault, 2, 1, 7, 9, 2, 120, "Boiler room, floor 2", "pump 3");
                Packet alarmAck = nic.AckOf(alarm);
                Packet faultAck = nic.AckOf(fault);
                nic.Sync();

                Assert.Equal((byte)Packet.AckCodes.Alarm, Code(alarmAck));
                Assert.Equal((byte)Packet.AckCodes.Fault, Code(faultAck));
                Assert.Equal(alarm.buffer.Skip(Packet.idx_extPacket), alarmAck.buffer.Skip(Packet.idx_extPacket));
                Assert.Equal(fault.buffer.Skip(Packet.idx_extPacket), faultAck.buffer.Skip(Packet.idx_extPacket));

                Event[] events = fireAlarm.GetUnreadEvents();
                Assert.Equal(2, events.Length);
                Event a = events[0];
                Assert.Equal(Event.ETypes.Alarm, a.etype);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, new[] { a.central, a.loop, a.zone, a.address, a.value });
                Assert.InRange(a.timestamp, new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0), DateTime.Now);
                Assert.Equal("Kitchen", a.GetDesc1(Encoding.ASCII));
                Assert.Equal("Smoke detector 4", a.GetDesc2(Encoding.ASCII));

                Event f = events[1];
                Assert.Equal(Event.ETypes.Fault, f.etype);
                Assert.Equal(120, f.value);
                Assert.Equal("Boiler room, floor 2pump 3", f.GetDesc1(Encoding.ASCII));
                Assert.Equal("", f.GetDesc2(Encoding.ASCII));
            }
        }

        [Fact]
        public void BroadcastsBecomeEventsAndTheListsFollowTheirRules()
        {
            var nic = new NicStandIn(0, 3);
            using (AD300A.FireAlarm fireAlarm = Connect(nic, 10))
            {
                var broadcasts = new[] { Packet.BCodes.Reset, Packet.BCodes.ActivateSirens, Packet.BCodes.SilenceSirens, Packet.BCodes.Accepted, Packet.BCodes.Evacuation };
                nic.SendEvent(Packet.ICodes.Alarm, 1, 1, 1, 1, 1, 0, "", "");
                foreach (Packet.BCodes code in broadcasts)
                    nic.SendBroadcast(code);
                nic.Sync();

                Assert.Equal(new[] { 6, 6, 5 }, new[] { fireAlarm.TotalEventCount, fireAlarm.UnreadEventCount, fireAlarm.ResetEventCount });
                Assert.Equal(broadcasts.Select(code => code.ToString()), fireAlarm.GetEventsFromReset().Select(evt => evt.etype.ToString()));
                Assert.Equal(0, fireAlarm.UnreadEventCount);

                nic.SendEvent(Packet.ICodes.PreAlarm, 1, 1, 1, 2, 1, 0, "", "");
                nic.Sync();
                Assert.Equal(new[] { Event.ETypes.PreAlarm }, fireAlarm.GetUnreadEvents().Select(evt => evt.etype));
                Event[] all = fireAlarm.GetAllEvents();
                Assert.Equal(7, all.Length);
                Assert.Equal(Event.ETypes.Alarm, all[0].etype);
                Assert.Equal(Event.ETypes.PreAlarm, all[6].etype);
                Assert.Equal(6, fireAlarm.ResetEventCount);
            }
        }

        [Fact]
        public void AListOfOneThatOverflowsReportsLostEventsOnce()
        {
            var nic = new NicStandIn(0, 3);
            using (AD300A.FireAlarm fireAlarm = Connect(nic, 1))
            {
                nic.SendEvent(Packet.ICodes.Alarm, 1, 1, 1, 1, 1, 0, "", "");
                nic.SendEvent(Packet.ICodes.Fault, 1, 1, 1, 2, 1, 0, "", "");
                nic.Sync();

                Assert.True(fireAlarm.DidLoseEvents);
                Assert.False(fireAlarm.DidLoseEvents);
                Assert.Equal(new[] { Event.ETypes.Fault }, fireAlarm.GetAllEvents().Select(evt => evt.etype));
            }
        }

        [Fact]
        public void PacketLogFollowsTheLogMode()
        {
            var nic = new NicStandIn(0, 3);
            using (AD300A.FireAlarm fireAlarm = Connect(nic, 10))
            {
                fireAlarm.SetLogMode(AD300A.FireAlarm.LogModes.RxButStatus);
                nic.Sync();
                nic.SendEvent(Packet.ICodes.Alarm, 1, 1, 1, 1, 1, 0, "", "");
                nic.Sync();
                Assert.Equal(new[] { "1A-13" }, fireAlarm.GetLoggedPackets().Select(TypeAndCode));

                // a mode is in force from the packet after the one that is being handled when it is set
                fireAlarm.SetLogMode(AD300A.FireAlarm.LogModes.RxTx);
                nic.Sync();
                fireAlarm.GetLoggedPackets();
                nic.Sync();
                Assert.Equal(new[] { "1A-00", "1C-00" }, fireAlarm.GetLoggedPackets().Select(TypeAndCode));

                nic.Sync();
                fireAlarm.SetLogMode(AD300A.FireAlarm.LogModes.None);
                nic.Sync();
                nic.Sync();
                Assert.Empty(fireAlarm.GetLoggedPackets());
            }
        }

        private static string TypeAndCode(Packet packet)
        {
            return BitConverter.ToString(packet.buffer, Packet.idx_type, 2);
        }
    }
}
