using System;
using System.Text;

namespace SolviLia
{
    /// <summary>
    /// Non-reflected table-driven CRC-16 with polynomial 0x1021 and the start value given at
    /// construction.
    /// </summary>
    class Crc16Ccitt
    {
        const UInt16 poly = 0x1021;
        UInt16[] table = new UInt16[256];
        UInt16 initialValue = 0;

        public UInt16 ComputeChecksum(byte[] bytes)
        {
            UInt16 crc = this.initialValue;
            for (int i = 0; i < bytes.Length; ++i)
            {
                // The high byte of crc XOR the input selects the entry, so the most significant
                // bit is processed first.
                crc = (UInt16)((crc << 8) ^ table[((crc >> 8) ^ (0xff & bytes[i]))]);
            }
            return crc;
        }

        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            UInt16 crc = ComputeChecksum(bytes);

            // Returned in machine byte order, not reversed.
            return BitConverter.GetBytes(crc);
        }

        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            // The table is built in this constructor, so calling ComputeChecksum before
            // construction finishes is not possible.
            this.initialValue = (UInt16)initialValue;

            UInt16 temp, a;
            for (int i = 0; i < table.Length; ++i)
            {
                temp = 0;
                a = (UInt16)(i << 8);
                for (int j = 0; j < 8; ++j)
                {
                    if (((temp ^ a) & 0x8000) != 0)
                    {
                        temp = (UInt16)((temp << 1) ^ poly);
                    }
                    else
                    {
                        temp <<= 1;
                    }
                    a <<= 1;
                }
                table[i] = temp;
            }
        }
    }
}
