/*
 * Turns one received alarm-panel frame into an event record and renders it as text. The
 * constructor copies location, value, timestamp and description bytes from the packet's extended
 * data, but only for the five types from Fault through ButtonAlarm. Every other type keeps only
 * its type, so central stays 0 and Describe prints just the type name. Description bytes are kept
 * raw and decoded later with whatever encoding the caller passes to GetDesc1, GetDesc2 or
 * Describe.
 */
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
            /// <summary>
            /// Fault through ButtonAlarm must stay contiguous, because the constructor tests that
            /// range by ordinal; a member inserted between them would also have its payload parsed.
            /// </summary>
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
        /// <summary>
        /// Maps each enum value to its name; the static constructor fills it once and GetEtypeDesc
        /// reads it.
        /// </summary>
        public static readonly Dictionary<int, string> ETypesDesc;
        public ETypes etype = ETypes.Unknown;
        public byte central = 0;
        public byte loop = 0;
        public byte zone = 0;
        public byte address = 0;
        /// <summary>
        /// Tick 0 marks a missing or unparseable timestamp.
        /// </summary>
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
                central = buffer[Packet.eidx_central];
                loop = buffer[Packet.eidx_loop];
                zone = buffer[Packet.eidx_zone];
                address = buffer[Packet.eidx_address];
                value = buffer[Packet.eidx_value];
                eptype = buffer[Packet.eidx_eptype];

                try
                {
                    // The year is two bytes, hundreds then remainder: date bytes 15, 6, 20, 24
                    // with time bytes 9, 30 give 15 June 2024 09:30, and seconds are always 0. An
                    // impossible value such as month 13 makes the DateTime constructor throw, and
                    // tick 0 is stored instead.
                    timestamp = new DateTime(buffer[Packet.eidx_date + 2] * 100 + buffer[Packet.eidx_date + 3],
                                             buffer[Packet.eidx_date + 1], buffer[Packet.eidx_date],
                                             buffer[Packet.eidx_time], buffer[Packet.eidx_time + 1], 0);
                }
                catch (ArgumentOutOfRangeException)
                {
                    timestamp = new DateTime(0);
                }

                // In these cases one 40-byte text spanning both the zone and point description
                // fields goes into desc1, and desc2 is left empty; otherwise each field is read as
                // its own 20-byte text.
                if ((eventType == ETypes.Fault && buffer[Packet.eidx_value] >= 100) ||
                    (eventType == ETypes.Disconnection && buffer[Packet.eidx_loop] == 0 && buffer[Packet.eidx_zone] == 0) ||
                    (eventType == ETypes.Alarm && buffer[Packet.eidx_loop] == 0) )
                {
                    desc1 = GetDescBytes(buffer, Packet.eidx_zoneDesc, 40);
                    desc2 = new byte[0];
                }
                else
                {
                    desc1 = GetDescBytes(buffer, Packet.eidx_zoneDesc, Packet.eidx_descSize);
                    desc2 = GetDescBytes(buffer, Packet.eidx_pointDesc, Packet.eidx_descSize);
                }
            }
        }

        public string GetEtypeDesc()
        {
            // An etype cast from an int outside the enum has no entry and yields "(invalid)".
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
            // central is 0 when the constructor skipped payload parsing, so only the type name is
            // printed.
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
            // Returns the bytes from baseIdx up to, but not including, the first zero byte, or
            // fieldLen bytes if there is none. Setting maxPos to the zero's position ends the
            // loop: with baseIdx 24 and a zero at 27, fieldLen becomes 3.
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
