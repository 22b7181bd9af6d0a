using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviLia
{
    /// <summary>
    /// Base for one frame held as a mutable byte list: SOF at 0, a two-byte big-endian length at
    /// 1-2, the command code at 3, and two EOF bytes at the end.
    /// </summary>
    internal abstract class VelvivelData
    {
        /// <summary>
        /// StartOfFrame (=0x01)
        /// </summary>
        public virtual Byte SOF
        {
            get
            {
                return GetValue(0, 1).First();
            }
            set
            {
                ReplaceValue(0, 1, new Byte[] { value });
            }
        }

        /// <summary>
        /// 電文長さ
        /// </summary>
        public virtual Byte[] FrameLength
        {
            get
            {
                return GetValue(1, 2);
            }
            set
            {
                ReplaceValue(1, 2, value);
            }
        }

        /// <summary>
        /// 命令コード
        /// </summary>
        public virtual Byte CommandCode
        {
            get
            {
                return GetValue(3, 1).First();
            }
            set
            {
                ReplaceValue(3, 1, new Byte[] { value });
            }
        }
        
        /// <summary>
        /// EndOfFrame
        /// </summary>
        public virtual Byte[] EOF
        {
            get 
            {
                // Negative index counts from the end, so -2 means the last two bytes whatever the
                // frame length.
                return GetValue(-2, 2);
            }
            set
            {
                ReplaceValue(-2, 2, value);
            }
        }

        /// <summary>
        /// 負のインデックスを対応させた物
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private int getRealIndex(int index)
        {
            if (index >= 0)
            {
                return index;
            }
            else
            {
                // Example: with 10 bytes, index -2 maps to 8.
                return RawData.Count + index;
            }
        }

        /// <summary>
        /// データを取得する。
        /// </summary>
        /// <param name="index"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        protected Byte[] GetValue(int index, int length)
        {
            int offset = getRealIndex(index);
            // GetRange throws ArgumentException itself when the range runs past the end, so a
            // short frame never reaches the length check below.
            Byte[] ret = RawData.GetRange(offset, length).ToArray();
            if (ret.Length != length)
            {
                throw new VelvivelDataFormatException("Illegal Format.");
            }
            return ret;
        }

        /// <summary>
        /// データを削除する
        /// </summary>
        /// <param name="index"></param>
        /// <param name="length"></param>
        protected void DeleteValue(int index, int length)
        {
            int offset = getRealIndex(index);
            {
                // Removing past the end is reported as a format error instead of letting
                // RemoveRange throw.
                if (this.RawData.Count < offset + length) throw new VelvivelDataFormatException();
                this.RawData.RemoveRange(offset, length);
            }
        }


        /// <summary>
        /// RawDataに新しいデータを挿入する。
        /// </summary>
        /// <param name="index"></param>
        /// <param name="value"></param>
        protected void InsertValue(int index, Byte[] value)
        {
            {
                if(index < 0) throw new IndexOutOfRangeException();
                // Inserting exactly at Count is allowed and appends.
                if(this.RawData.Count < index) throw new VelvivelDataFormatException("Illegal format.");
                this.RawData.InsertRange(index, value);
            }
        }

        /// <summary>
        /// データを置き換える
        /// </summary>
        /// <param name="index"></param>
        /// <param name="length"></param>
        /// <param name="value"></param>
        protected void ReplaceValue(int index, int length, Byte[] value)
        {

            // Resolved once here, because DeleteValue shrinks the list and a negative index would
            // point elsewhere afterwards.
            int start_index = getRealIndex(index);

            DeleteValue(start_index, length);
            // The new value may differ in length from the removed range, which shifts all later
            // bytes; FrameLength is not updated until CalcFrameLength is called.
            InsertValue(start_index, value);

        }

        protected List<Byte> RawData { get; set; }


        public VelvivelData(byte[] rawData) 
        {
            this.RawData = new List<byte>(rawData);
            
        }

        /// <summary>
        /// byte[]を取得
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes(){
            return this.RawData.ToArray();
        }

        /// <summary>
        /// RawDataをstringで表示
        /// </summary>
        public string RawString
        {
            get
            {
                return BitConverter.ToString(GetBytes());
            }
        }


        public UInt16 GetFrameLength()
        {
            Byte[] tmp = FrameLength;
            // FrameLength is big-endian on the wire, so it is reversed on little-endian machines.
            // Example: 00 0C gives 12.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(tmp);
            }
            UInt16 byteLength = BitConverter.ToUInt16(
                tmp, 0);
            return byteLength;
        }

        public abstract void CalcFrameLength();

    }
}
