// Stand-in for the card reader SDK's helpers: hex, TLV, P2 command framing and reply status codes.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace IDTechSDK
{
    public static class Common
    {
        internal static readonly byte[] P2Header = Encoding.ASCII.GetBytes("ViVOtech2\0");

        public static byte[] getByteArray(string hex)
        {
            if (hex == null) return new byte[0];
            hex = hex.Replace(" ", "");
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        public static string getHexStringFromBytes(byte[] data)
        {
            return data == null ? "" : BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>Tag hex to value hex. Parsing stops where a length runs past the end.
        /// With keepFirst a repeated tag keeps its first value, else the last one wins.</summary>
        public static Dictionary<string, string> processTLVUnencrypted(byte[] tlv, bool keepFirst)
        {
            var tags = new Dictionary<string, string>();
            int i = 0;
            while (tlv != null && i < tlv.Length)
            {
                int start = i;
                if ((tlv[i++] & 0x1F) == 0x1F)
                    while (i < tlv.Length && (tlv[i++] & 0x80) != 0) { }
                if (i >= tlv.Length) break;
                string tag = getHexStringFromBytes(Sub(tlv, start, i - start));
                int len = tlv[i++];
                if ((len & 0x80) != 0)
                {
                    int n = len & 0x7F;
                    if (i + n > tlv.Length) break;
                    len = 0;
                    for (int k = 0; k < n; k++) len = (len << 8) + tlv[i++];
                }
                if (i + len > tlv.Length) break;
                if (!keepFirst || !tags.ContainsKey(tag))
                    tags[tag] = getHexStringFromBytes(Sub(tlv, i, len));
                i += len;
            }
            return tags;
        }

        public static byte[] encodeTags(Dictionary<string, string> tags)
        {
            var hex = new StringBuilder();
            foreach (var kvp in tags)
            {
                int len = kvp.Value.Length / 2;
                hex.Append(kvp.Key);
                if (len > 0xFF) hex.Append("82" + len.ToString("X4"));
                else if (len > 0x7F) hex.Append("81" + len.ToString("X2"));
                else hex.Append(len.ToString("X2"));
                hex.Append(kvp.Value);
            }
            return getByteArray(hex.ToString());
        }

        public static byte[] grsiP2Command(int command, int subCommand, byte[] data = null)
        {
            if (data == null) data = new byte[0];
            byte[] frame = new byte[P2Header.Length + 4 + data.Length + 2];
            P2Header.CopyTo(frame, 0);
            frame[10] = (byte)command;
            frame[11] = (byte)subCommand;
            frame[12] = (byte)(data.Length >> 8);
            frame[13] = (byte)data.Length;
            data.CopyTo(frame, 14);
            ushort crc = crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        public static byte[] grsiP2CommandKIII(int command, int subCommand, byte[] data)
        {
            return grsiP2Command(command, subCommand, data);
        }

        /// <summary>The return code for a reader's non-zero P2 status byte.</summary>
        public static RETURN_CODE getIDGError(byte command, byte status)
        {
            if (status == 0) return RETURN_CODE.RETURN_CODE_DO_SUCCESS;
            RETURN_CODE code = (RETURN_CODE)(0x0300 + status);
            return Enum.IsDefined(typeof(RETURN_CODE), code) ? code : RETURN_CODE.P2_FAILED;
        }

        public static void pause(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        /// <summary>CRC-16/CCITT (0x1021, start 0xFFFF) over the first count bytes: the frames' check value.</summary>
        internal static ushort crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int b = 0; b < 8; b++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        /// <summary>Checks a P2 frame's header, length and check value; gives its two code bytes and data.</summary>
        internal static bool parseP2Frame(byte[] frame, out byte code1, out byte code2, out byte[] data)
        {
            code1 = code2 = 0;
            data = null;
            if (frame == null || frame.Length < 16) return false;
            for (int i = 0; i < P2Header.Length; i++)
                if (frame[i] != P2Header[i]) return false;
            int len = (frame[12] << 8) + frame[13];
            if (frame.Length != 16 + len) return false;
            ushort crc = crc16(frame, frame.Length - 2);
            if (frame[frame.Length - 2] != (byte)crc || frame[frame.Length - 1] != (byte)(crc >> 8)) return false;
            code1 = frame[10];
            code2 = frame[11];
            data = Sub(frame, 14, len);
            return true;
        }

        internal static byte[] Sub(byte[] data, int start, int length)
        {
            byte[] part = new byte[length];
            Array.Copy(data, start, part, 0, length);
            return part;
        }
    }
}
