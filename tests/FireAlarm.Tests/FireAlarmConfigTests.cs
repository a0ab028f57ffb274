using System;
using System.Collections.Generic;
using Xunit;

namespace FireAlarm.Tests
{
    public class FireAlarmConfigTests
    {
        [Theory]
        [InlineData("tcpPort", null)]
        [InlineData("myFireNetAddress", "33")]
        [InlineData("tcpAddress", "panel")]
        public void ConstructorRefusesABadKeyNamingIt(string key, string value)
        {
            var config = new Dictionary<string, string>
            {
                { "tcpAddress", "127.0.0.1" },
                { "tcpPort", "10001" },
                { "myFireNetAddress", "3" },
                { "aliveTimeoutSeconds", "30" },
                { "eventListSize", "10" },
                { "packetLogSize", "10" }
            };
            if (value == null)
                config.Remove(key);
            else
                config[key] = value;

            var e = Assert.Throws<ApplicationException>(() => new AD300A.FireAlarm(config));
            Assert.Contains(key, e.Message);
        }
    }
}
