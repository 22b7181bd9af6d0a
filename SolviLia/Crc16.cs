using System;
using System.Text;

namespace SolviLia
{
    /// <summary>
    /// Reflected table-driven CRC-16 with polynomial 0xA001 and initial value 0.
    /// </summary>
    class Crc16
    {
        const UInt16 polynomial = 0xA001;
        UInt16[] table = new UInt16[256];

        public Crc16()
        {
            UInt16 value;
            UInt16 temp;
            for (UInt16 i = 0; i < table.Length; ++i)
            {
                value = 0;
                temp = i;
                for (byte j = 0; j < 8; ++j)
                {
                    // Feeds the low bit first, which is why the reversed polynomial and right
                    // shifts are used.
                    if (((value ^ temp) & 0x0001) != 0)
                    {
                        value = (UInt16)((value >> 1) ^ polynomial);
                    }
                    else
                    {
                        value >>= 1;
                    }
                    temp >>= 1;
                }
                table[i] = value;
            }
        }

        public UInt16 ComputeChecksum(byte[] bytes)
        {
            UInt16 crc = 0;
            for (int i = 0; i < bytes.Length; ++i)
            {
                // The low byte of the running crc XOR the input byte selects the table entry.
                byte index = (byte)(crc ^ bytes[i]);
                crc = (UInt16)((crc >> 8) ^ table[index]);
            }
            return crc;
        }

        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            UInt16 crc = ComputeChecksum(bytes);

            // BitConverter uses machine byte order, little-endian on usual platforms, unlike the
            // frame length fields, which are reversed to big-endian.
            return BitConverter.GetBytes(crc);
        }
    }
}
