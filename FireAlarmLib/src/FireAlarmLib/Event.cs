using System;
using System.Collections.Generic;
using System.Text;

namespace AD300A
{
    public class Event
    {
        public enum ETypes
        {
            Unknown = 0,
            Reset,
            ActivateSirens,
            SilenceSirens,
            Accepted,
            Evacuation,
            Fault,
            Disconnection,
            PreAlarm,
            Alarm,
            ButtonAlarm,
            Pretest,
            PSU,
            General,
            AddCSC,
            AddRemoteMimic,
            AddRemoteControl,
            AddPSU,
            AddAnalogue
        }
        public static readonly Dictionary<int, string> ETypesDesc;
        public ETypes etype = ETypes.Unknown;
        public byte central = 0;
        public byte loop = 0;
        public byte zone = 0;
        public byte address = 0;
        public DateTime timestamp = new DateTime(0);
        public byte[] desc1 = null;
        public byte[] desc2 = null;
        public byte value = 0;
        public byte eptype = 0;

        static Event()
        {
            ETypesDesc = new Dictionary<int, string>();
            foreach (var n in Enum.GetValues(typeof(ETypes)))
                ETypesDesc[(int)n] = n.ToString();
        }

        public Event(ETypes eventType, Packet packet)
        {
            byte[] buffer = packet.buffer;

            etype = eventType;
            if (eventType >= ETypes.Fault && eventType <= ETypes.ButtonAlarm)
            {
                central = buffer[10];
                loop = buffer[11];
                zone = buffer[12];
                address = buffer[13];
                value = buffer[21];
                eptype = buffer[14];

                try
                {
                    timestamp = new DateTime(buffer[19] * 100 + buffer[20], buffer[18], buffer[17],
                                                    buffer[15], buffer[16], 0);
                }
                catch (ArgumentOutOfRangeException)
                {
                    timestamp = new DateTime(0);
                }

                if ((eventType == ETypes.Fault && buffer[21] >= 100) ||
                    (eventType == ETypes.Disconnection && buffer[11] == 0 && buffer[12] == 0) ||
                    (eventType == ETypes.Alarm && buffer[11] == 0) )
                {
                    desc1 = GetDescBytes(buffer, 24, 40);
                    desc2 = new byte[0];
                }
                else
                {
                    desc1 = GetDescBytes(buffer, 24, 20);
                    desc2 = GetDescBytes(buffer, 44, 20);
                }
            }
        }

        public string GetEtypeDesc()
        {
            return ETypesDesc.ContainsKey((int)etype) ? ETypesDesc[(int)etype] : "(invalid)";
        }

        public string GetDesc1(Encoding encoding)
        {
            return encoding.GetString(desc1);
        }

        public string GetDesc2(Encoding encoding)
        {
            return encoding.GetString(desc2);
        }

        public string Describe(Encoding encoding)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(GetEtypeDesc());
            if (central != 0)
            {
                builder.Append(", ");
                builder.Append(timestamp.ToShortDateString());
                builder.Append(" ");
                builder.Append(timestamp.ToShortTimeString());
                builder.Append(", central ");
                builder.Append(central);
                builder.Append(", loop ");
                builder.Append(loop);
                builder.Append(", zone ");
                builder.Append(zone);
                builder.Append(", address ");
                builder.Append(address);
                builder.Append(", value ");
                builder.Append(value);
                builder.Append(", ");
                builder.Append(GetDesc1(encoding));
                builder.Append(", ");
                builder.Append(GetDesc2(encoding)); 
            }

            return builder.ToString();
        }

        private byte[] GetDescBytes(byte[] buffer, int baseIdx, int fieldLen)
        {
            int maxPos = baseIdx + fieldLen;

            for (int pos = baseIdx; pos < maxPos; pos++)
            {
                if (buffer[pos] == 0)
                {
                    maxPos = pos;
                    fieldLen = maxPos - baseIdx;
                }
            }

            byte[] descBytes = new byte[fieldLen];
            Buffer.BlockCopy(buffer, baseIdx, descBytes, 0, fieldLen);

            return descBytes;
        }
    }
}
