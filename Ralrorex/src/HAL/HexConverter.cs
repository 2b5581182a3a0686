/*
 * Converts between hex text and bytes. One method parses pairs of hex digits into a byte array,
 * with any dots removed first. The other two write bytes as two-character uppercase hex.
 */
using System;
using System.Collections.Generic;

namespace Ralrorex.HAL
{
    public static class HexConverter
    {
        public static byte[] HexStringToByteArray(string Hex)
        {
            Hex = Hex.Replace(".", "");
            byte[] Bytes = new byte[Hex.Length / 2];
            // The table is indexed by the uppercased character minus '0'. Digits map to 0–9,
            // 'A'–'F' sit at indices 17–22 and map to 10–15, and the seven characters between them
            // map to zero. For example, "1a" gives 0x1 << 4 | 0xA = 0x1A.
            int[] HexValue = new int[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                         0x00, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F };

            int x = 0, i = 0;
            for (i = 0; i < Hex.Length; i += 2, x += 1)
            {
                Bytes[x] = (byte)(HexValue[char.ToUpper(Hex[i + 0]) - '0'] << 4 |
                                  HexValue[char.ToUpper(Hex[i + 1]) - '0']);
            }

            return Bytes;
        }

        public static List<string> ByteArrayToHexString(byte[] Bytes)
        {
            List<string> List = new List<string>();
            string HexAlphabet = "0123456789ABCDEF";
            string Value = "";

            foreach (byte b in Bytes)
            {
                Value = "";
                // The high nibble is written first, so 0x3C becomes "3C".
                Value += HexAlphabet[b >> 4];
                Value += HexAlphabet[b & 0xF];
                List.Add(Value);
            }

            return List;
        }

        public static string ByteToHexString(byte Byte)
        {
            string HexAlphabet = "0123456789ABCDEF";
            string Value = "";

            Value = "";
            Value += HexAlphabet[Byte >> 4];
            Value += HexAlphabet[Byte & 0xF];

            return Value;
        }
    }
}
