using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RenmenoBtRaw
{
    /// <summary>
    /// One frame of the device's Bluetooth link: [0] 0x7E, [1] the frame's length, [2] 0x00,
    /// [3] header check, [4..9] source and [10..15] destination Bluetooth address, [16..17]
    /// command, [18..] payload. A payload that is an inner block (0x7E ... 0x7E) is unescaped and
    /// ends with a little-endian FCS-16 checksum.
    /// </summary>
    public class CRenmenoPacket
    {
        public static Dictionary<ulong, ulong> dctSerialNo_SerialAddr = new Dictionary<ulong, ulong>();
        public static Dictionary<ulong, byte[]> dctSerialNo_BtAddress = new Dictionary<ulong, byte[]>();

        private const int iPayLoadStart = 18;
        private const int iDataTableStart = 40;

        private readonly byte[] abPacket;
        public byte[] abPayLoad;
        public ushort ui2Checksum;
        public uint uiCalcCheckDigit;
        /// <summary>0: checksum right, 1: checksum wrong, -1: not checked or no checksum.</summary>
        public int triCheckdigitFailed = -1;
        /// <summary>Length of one record of the data table; 0 while unknown.</summary>
        public int gap = 0;

        public CRenmenoPacket(byte[] abPacket, bool bCheck)
        {
            this.abPacket = abPacket;
            abPayLoad = abPacket.Length > iPayLoadStart ? abSplit(abPacket, iPayLoadStart, abPacket.Length - iPayLoadStart) : new byte[0];
            if (abPayLoad.Length < 2 || abPayLoad[0] != 0x7E || abPayLoad[abPayLoad.Length - 1] != 0x7E) { return; }   //No inner block;

            List<byte> lstbUnescaped = new List<byte>();
            for (int i = 1; i < abPayLoad.Length - 1; i++)
            {
                if (abPayLoad[i] == 0x7D && i + 1 < abPayLoad.Length - 1) { i++; lstbUnescaped.Add((byte)(abPayLoad[i] ^ 0x20)); }
                else { lstbUnescaped.Add(abPayLoad[i]); }
            }
            if (lstbUnescaped.Count < 2) { return; }
            int iChecksumAt = lstbUnescaped.Count - 2;
            ui2Checksum = (ushort)(lstbUnescaped[iChecksumAt] | (lstbUnescaped[iChecksumAt + 1] << 8));
            abPayLoad = lstbUnescaped.GetRange(0, iChecksumAt).ToArray();
            uiCalcCheckDigit = uiFcs16(abPayLoad);
            if (bCheck) { triCheckdigitFailed = ui2Checksum == uiCalcCheckDigit ? 0 : 1; }
        }

        /// <summary>
        /// FCS-16 of RFC 1662 (CRC-16/X-25).
        /// </summary>
        private static uint uiFcs16(byte[] ab)
        {
            uint uiFcs = 0xFFFF;
            foreach (byte b in ab)
            {
                uiFcs ^= b;
                for (int iBit = 0; iBit < 8; iBit++) { uiFcs = (uiFcs & 1) != 0 ? (uiFcs >> 1) ^ 0x8408 : uiFcs >> 1; }
            }
            return uiFcs ^ 0xFFFF;
        }

        public byte[] ToByteArray()
        {
            return abPacket;
        }

        /// <summary>
        /// One line per whole record of the data table: code, time (UTC) and value.
        /// </summary>
        public string GetDataTableDescription()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = iDataTableStart; gap > 0 && i + gap <= abPayLoad.Length; i += gap)
            {
                uint uiCode = BitConverter.ToUInt32(abPayLoad, i);
                DateTime dtmTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(BitConverter.ToUInt32(abPayLoad, i + 4));
                int iValue = BitConverter.ToInt32(abPayLoad, i + 8);
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0:X8} {1:yyyy-MM-dd HH:mm:ss} {2}", uiCode, dtmTime, iValue));
            }
            return sb.ToString();
        }

        public static byte[] abSplit(byte[] ab, int iStart, int iLength)
        {
            byte[] abPart = new byte[iLength];
            Array.Copy(ab, iStart, abPart, 0, iLength);
            return abPart;
        }

        /// <summary>
        /// The bytes from iStart as C# source: new byte[] { 0x1B, 0xD6 }.
        /// </summary>
        public static string strBytes0x(byte[] ab, int iStart)
        {
            List<string> lststrBytes = new List<string>();
            for (int i = iStart; i < ab.Length; i++) { lststrBytes.Add("0x" + ab[i].ToString("X2")); }
            return "new byte[] { " + string.Join(", ", lststrBytes) + " }";
        }
    }
}
