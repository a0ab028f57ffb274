/*
 * Frames, parses and checksums the panel's wire messages in a single reusable byte buffer. A
 * message is a 10-byte basic block whose last two bytes are a CRC. It may be followed by an
 * extended block of extSize bytes whose own last two bytes are a second CRC. Receive assembles one
 * message from the stream with a small state machine kept in readingPos and bytesToRead, and it
 * resynchronises on any bad marker or CRC. Send fills in CRCs and writes the frame, ToString and
 * Describe render the buffer as hex or readable text, and ReducedClone copies just the used bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AD300A
{
    public class Packet
    {
        public const byte header1marker = 0xA5;
        public const byte header2marker = 0x53; /* 'S' */
        public readonly string messageSeparator = new String('-', 50);
        public const int basicPacketSize = 10;
        /// <summary>
        /// extSize is a single byte, so an extended block holds at most 255 bytes.
        /// </summary>
        public const int maxExtPacketSize = 255;
        /// <summary>
        /// Equals basicPacketSize plus maxExtPacketSize, so any frame fits; Receive refuses buffers
        /// smaller than this.
        /// </summary>
        public const int fullBufferSize = 265;

        public const int idx_header1 = 0;
        public const int idx_header2 = 1;
        public const int idx_dest = 2;
        public const int idx_sender = 3;
        public const int idx_extSize = 4;
        public const int idx_type = 5;
        public const int idx_code = 6;
        public const int idx_number = 7;
        public const int idx_crcLow = 8;
        public const int idx_crcHigh = 9;
        /// <summary>
        /// Extended data starts right after the basic block's CRC.
        /// </summary>
        public const int idx_extPacket = 10;

        /// <summary>
        /// Offsets of event fields in the extended block of Fault through ButtonAlarm messages.
        /// Time is hour then minute; date is day, month, then the year as hundreds and remainder.
        /// </summary>
        public const int eidx_central = 10;
        public const int eidx_loop = 11;
        public const int eidx_zone = 12;
        public const int eidx_address = 13;
        public const int eidx_eptype = 14;
        public const int eidx_time = 15;
        public const int eidx_date = 17;
        public const int eidx_value = 21;
        public const int eidx_reserved1 = 22;
        public const int eidx_reserved2 = 23;
        /// <summary>
        /// Zone text occupies bytes 24 to 43 and point text bytes 44 to 63; each ends at a zero
        /// byte or fills all 20 bytes.
        /// </summary>
        public const int eidx_zoneDesc = 24;
        public const int eidx_pointDesc = 44;
        public const int eidx_descSize = 20;
        public byte[] buffer = null;
        private int readingPos = 0;
        /// <summary>
        /// Receive state: readingPos is where the next byte lands, and bytesToRead is how many
        /// bytes the current step still needs.
        /// </summary>
        private int bytesToRead = 0;

        /// <summary>
        /// Times silence on the stream rather than total duration, because Receive restarts it
        /// whenever data is read.
        /// </summary>
        private Stopwatch rxWatch = new Stopwatch();

        public enum MsgTypes
        {
            Individual = 0x1A, // 26
            Broadcast = 0x1B, // 27
            Ack = 0x1C // 28
        }

        public enum ICodes
        {
            StatusCheck = 0,
            SlaveDisplay = 1,
            MasterDisplay = 2,
            Autosearch = 3,
            Resync = 4,
            Reserved = 15,
            Fault = 16,
            Disconnection = 17,
            PreAlarm = 18,
            Alarm = 19,
            ButtonAlarm = 20,
            Connect = 120,
            Disconnect = 125
        }
        public static readonly Dictionary<int, string> ICodesDesc;
        public enum BCodes
        {
            Reserved = 0,
            Reset = 1,
            ActivateSirens = 2,
            SilenceSirens = 3,
            Accepted = 4,
            Evacuation = 5
        };
        public enum AckCodes
        {
            OK = 0,
            Resync = 1,
            Reset = 2,
            ActivateSirens = 3,
            SilenceSirens = 4,
            AcceptedButton = 5,
            Evacuation = 6,
            RemoteDisplay = 0x19, // 25
            SlaveRemoteDisplay = 0x1E, // 30
            Fault = 0x33, // 51
            Disconnection = 0x34, // 52
            PreAlarm = 0x35, // 53
            Alarm = 0x36, // 54
            ButtonAlarm = 0x37, // 55
            AutosearchCentral = 0xE0, // 224
            AutosearchRepeater = 0xE1, // 225
            AutosearchGraphProg = 0xE2, // 226
            AutosearchConfigProg = 0xE3  // 227
        };
        public static readonly Dictionary<int, string> BCodesDesc;
        public static readonly Dictionary<int, string> AckCodesDesc;

        /// <summary>
        /// Builds code-to-name lookups for Describe; codes missing from an enum fall back to
        /// "(unknown)" there.
        /// </summary>
        static Packet()
        {
            ICodesDesc = new Dictionary<int, string>();
            BCodesDesc = new Dictionary<int, string>();
            AckCodesDesc = new Dictionary<int, string>();
            foreach (var i in Enum.GetValues(typeof(ICodes)))
                ICodesDesc[(int)i] = i.ToString();
            foreach (var b in Enum.GetValues(typeof(BCodes)))
                BCodesDesc[(int)b] = b.ToString();
            foreach (var a in Enum.GetValues(typeof(AckCodes)))
                AckCodesDesc[(int)a] = a.ToString();
        }

        public Packet() {
            buffer = new Byte[fullBufferSize];
        }

        /// <summary>
        /// Used by ReducedClone; a buffer shorter than fullBufferSize cannot be used with Receive.
        /// </summary>
        public Packet(int bufferSize) {
            buffer = new Byte[bufferSize];
        }

        public Packet ReducedClone() {
            // Copies only the basic block plus the extended bytes: extSize 54 gives a 64-byte
            // packet.
            int packetLen = basicPacketSize + buffer[idx_extSize];
            Packet clone = new Packet(packetLen);
            Buffer.BlockCopy(buffer, 0, clone.buffer, 0, packetLen);
            return clone;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            // Writes the basic block as dash-separated hex pairs, then a space and the extended
            // bytes as unbroken hex.
            for (int k = 0; k < basicPacketSize; k++)
            {
                builder.AppendFormat("{0:X2}", buffer[k]);
                if (k != basicPacketSize-1)
                    builder.Append('-');
            }

            int extSize = buffer[idx_extSize];
            if (extSize > 0)
            {
                builder.Append(' ');
                for (int k = 0; k < extSize; k++)
                    builder.AppendFormat("{0:X2}", buffer[idx_extPacket + k]);
            }

            return builder.ToString();
        }

        public string Describe(Encoding encoding, bool showRaw)
        {
            StringBuilder builder = new StringBuilder();
            if (showRaw)
            {
                builder.Append(this.ToString());
                builder.AppendLine();
            }

            int sender = buffer[idx_sender];
            int dest = buffer[idx_dest];
            int type = buffer[idx_type];
            int code = buffer[idx_code];
            int number = buffer[idx_number];

            if (type == (int)MsgTypes.Individual)
            {
                builder.AppendFormat("Message from [{0:d2}] to [{1:d2}], n={2}: {3}",
                    sender, dest, number, ICodesDesc.ContainsKey(code) ? ICodesDesc[code] : "(unknown)" );
            }
            else if(type == (int)MsgTypes.Broadcast)
            {
                builder.AppendFormat("Broadcast from [{0:d2}] to [all]: {1}",
                    sender, BCodesDesc.ContainsKey(code) ? BCodesDesc[code] : "(unknown)");
            }
            else if (type == (int)MsgTypes.Ack)
            {
                // Unknown ack codes show their number before "(unknown)", unlike the other two
                // message types.
                builder.AppendFormat("Ack from [{0:d2}] to [{1:d2}], n={2}: {3}",
                    sender, dest, number, AckCodesDesc.ContainsKey(code) ? AckCodesDesc[code] : code + "(unknown)");
            }
            else
            {
                builder.AppendFormat("Unrecognized message (type [{0:d2}]) from [{1:d2}] to [{2:d2}]", type, sender, dest);
            }

            int extSize = buffer[idx_extSize];
            if (extSize > 0)
            {
                // Event details are decoded only for individual messages with codes 16 to 20, the
                // same range Event parses.
                if (type == (int)MsgTypes.Individual && (code >= (int)ICodes.Fault) && (code <= (int)ICodes.ButtonAlarm))
                {
                    builder.AppendFormat(", central: {0}, loop: {1}, zone: {2}, address: {3:d2}, type: {4}, value: {5}",
                        buffer[eidx_central],
                        buffer[eidx_loop],
                        buffer[eidx_zone],
                        buffer[eidx_address],
                        buffer[eidx_eptype],
                        buffer[eidx_value]
                        );
                    // Century and year bytes are printed back to back, so bytes 15, 6, 20, 24 read
                    // as 15/06/2024.
                    builder.AppendFormat(", date: {0:d2}/{1:d2}/{2:d2}{3:d2}",
                        buffer[eidx_date],
                        buffer[eidx_date + 1],
                        buffer[eidx_date + 2],
                        buffer[eidx_date + 3]
                        );
                    builder.AppendFormat(", time: {0:d2}:{1:d2}",
                        buffer[eidx_time],
                        buffer[eidx_time + 1]
                        );
                    builder.AppendFormat(", zone:  '{0}', point: '{1}'",
                        GetDescString(buffer, eidx_zoneDesc, eidx_descSize, encoding),
                        GetDescString(buffer, eidx_pointDesc, eidx_descSize, encoding)
                        );
                }
                else
                {
                    builder.AppendFormat(", ({0} bytes of extended data, crc included)", extSize);
                }
            }

            return builder.ToString();
        }

        private string GetDescString(byte[] buffer, int baseIdx, int fieldLen, Encoding enc) {
            // Uses the same rule as Event's description reading: the text stops at the first zero
            // byte within the field.
            int maxPos = baseIdx + fieldLen;

            for(int pos = baseIdx; pos<maxPos; pos++) {
                if (buffer[pos] == 0) {
                    maxPos = pos;
                    fieldLen = maxPos - baseIdx;
                }
            }

            return enc.GetString(buffer, baseIdx, fieldLen);
        }

        internal bool Receive(NetworkStream stream, long noDataTimeoutMs)
        {
            // A reduced clone's buffer could not hold a maximal frame, so it never receives.
            if (buffer.Length < fullBufferSize)
                return false;

            bool packetReceived = false;

            // Discards any partial frame from a previous call, so each call starts looking for a
            // first marker byte afresh.
            ClearReceive();

            rxWatch.Restart();
            try {
                // The timeout is measured from the last byte read, so a steady stream of bytes
                // that never forms a valid frame keeps the call looping.
                while (!packetReceived && rxWatch.ElapsedMilliseconds <= noDataTimeoutMs) {
                    if (stream.DataAvailable) {
                        packetReceived = ReceiveAvailableData(stream);
                        rxWatch.Restart();
                    }

                    Thread.Sleep(1);
                }
            }
            catch (System.IO.IOException) {}
            catch (ObjectDisposedException) {}

            return packetReceived;
        }

        internal bool Send(NetworkStream stream, bool addBasicCrc, bool addExtCrc)
        {
            bool sent = true;
            // extSize is read before any CRC is written, and it decides how many bytes are sent:
            // the basic 10 plus the extended block.
            int extSize = buffer[idx_extSize];
            if (addBasicCrc)
                AddCrc(0, basicPacketSize);

            // Each CRC covers only its own block, so the two are independent of each other.
            if (addExtCrc && extSize > 0)
                AddCrc(basicPacketSize, extSize);

            try
            {
                stream.Write(buffer, 0, basicPacketSize + extSize);
            }
            catch (System.IO.IOException)
            {
                sent = false;
            }
            catch (ObjectDisposedException) {
                sent = false;
            }

            return sent;
        }

        private void ClearReceive()
        {
            readingPos = 0;
            // Headers are hunted one byte at a time, so a stray byte costs only itself before the
            // next marker check.
            bytesToRead = 1;
        }

        private bool ReceiveAvailableData(NetworkStream stream)
        {
            bool packetReceived = false;

            // Reads at most what the current step needs, so a read never runs into the next frame.
            // A short read leaves the remainder in bytesToRead for the next call.
            int bytesReceived = stream.Read(buffer, readingPos, bytesToRead);
            readingPos += bytesReceived;
            bytesToRead -= bytesReceived;

            if (bytesToRead <= 0)
            {
                // Steps by the number of bytes held: 1 checks the first marker, 2 the second, 10
                // the basic CRC and extension size, and anything longer the extended CRC.
                if (readingPos == 1)
                {
                    if (buffer[idx_header1] == header1marker)
                        bytesToRead = 1;
                    else
                        ClearReceive();
                }
                else if (readingPos == 2)
                {
                    // After both markers, the remaining 8 basic-block bytes are requested in one
                    // step.
                    if (buffer[idx_header2] == header2marker)
                        bytesToRead = basicPacketSize - 2;
                    else
                        ClearReceive();
                }
                else if (readingPos == basicPacketSize)
                {
                    if (CheckCrc(0, basicPacketSize))
                    {
                        // A zero extSize completes the frame here; otherwise the extended block
                        // becomes the next step.
                        bytesToRead = buffer[idx_extSize];
                        if (bytesToRead == 0)
                        {
                            packetReceived = true;
                            ClearReceive();
                        }
                    }
                    else
                        ClearReceive();
                }
                else
                {
                    // The state is cleared either way, so a frame that fails its extended CRC is
                    // dropped whole rather than rescanned from its second byte.
                    if (CheckCrc(basicPacketSize, buffer[idx_extSize]))
                    {
                        packetReceived = true;
                        ClearReceive();
                    }
                    else
                        ClearReceive();
                }
            }

            return packetReceived;
        }

        private void AddCrc(int idx, int count)
        {
            // Writes the CRC of the block's first count-2 bytes into its last two, low byte first.
            // For example, a CRC of 0x1234 for the basic block sets byte 8 to 0x34 and byte 9 to
            // 0x12.
            ushort crc = CalcCrc(idx, count - 2);
            int crcIdx = idx + count - 2;
            buffer[crcIdx] = (byte)(crc & 0xFF);
            buffer[crcIdx + 1] = (byte)((crc >> 8) & 0xFF);
        }

        private bool CheckCrc(int idx, int count)
        {
            ushort crc = CalcCrc(idx, count - 2);
            int crcIdx = idx + count - 2;
            // Recomputes the CRC over the same bytes and compares it with the stored low and high
            // bytes.
            return ((buffer[crcIdx] == (crc & 0xFF)) && (buffer[crcIdx + 1] == ((crc >> 8) & 0xFF)));
        }

        private ushort CalcCrc(int offset, int count)
        {
            // Computes a bitwise CRC-16 over buffer[offset..offset+count), most significant bit
            // first, starting from 0 with no final XOR. Each data byte is moved into the high byte
            // so its bits line up with the CRC's top bit.
            ushort crc = 0;
            int maxPos = offset + count;
            for (int pos = offset; pos < maxPos; pos++)
            {
                ushort byt = buffer[pos]; // CRC uses two buffers. Let's say byt is buffer #1 and crc is buffer #2.
                byt <<= 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    // Check most significant bits from each buffer; if they differ, shift crc and XOR it with the poly
                    if (((crc ^ byt) & 0x8000) != 0)
                        crc = (ushort)((crc << 1) ^ 0x1970); // XOR crc with the poly e.g. 0001 1001 0111 0000
                    else
                        crc <<= 1; // Just shift crc's bits
                    byt <<= 1;
                }
            }
            return crc;
        }
    }
}
