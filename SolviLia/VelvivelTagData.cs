using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolviLia
{

    /// <summary>
    /// Frame carrying a status byte at 4 and parameter bytes from 5, holding a list of tags.
    /// </summary>
    internal class VelvivelTagData : VelvivelData
    {

        private int parameterLength;

        public VelvivelTagData(byte[] rawData)
            : base(rawData)
        {
            // The frame has 7 fixed bytes whatever the status (SOF, two length bytes, command,
            // status, two trailing bytes). Example: 20 bytes gives a 13-byte parameter.
            this.parameterLength = rawData.Length - 7;

            if (this.parameterLength < 0)
            {
                throw new VelvivelDataFormatException("This Data is too short.");
            }
        }

        /// <summary>
        /// Response Status Code
        /// </summary>
        public virtual Byte	StatusCode
        {
			get
			{
				return GetValue(4,1)[0];
			}
			set
			{
				ReplaceValue(4,1,new Byte[]{ value });
			}
        }

        /// <summary>
        /// Command Parameter
        /// </summary>
        public virtual Byte[]	Parameter
        {
			get
			{
				return GetValue(5,this.parameterLength);
			}
			set
			{
				ReplaceValue(5, this.parameterLength, value);
                // The stored length follows the new value so later reads and CalcFrameLength use
                // it.
                this.parameterLength = value.Length;
			}
		}

        public byte[] getTag(int index)
        {
            List<byte[]> tags = this.getTagList();

            if (tags.Count <= index)
            {
                // Returns null instead of throwing when the index is past the last tag.
                return null;
            }
            return tags[index];
        }

        /// <summary>
        /// Tagのリストを取得する。
        /// </summary>
        /// <returns></returns>
        public List<Byte[]> getTagList()
        {
            // Each tag is a two-byte big-endian length followed by that many bytes; an empty
            // parameter yields an empty list.
            var working = new List<Byte>(this.Parameter);
            var ret = new List<Byte[]>();
            while (working.Count > 0)
            {
                // Takes only the bytes that remain, so a short prefix or body reaches the format
                // checks below.
                Byte[] tmp = working.GetRange(0, Math.Min(2, working.Count)).ToArray();
                if (tmp.Length < 2)
                {
                    throw new VelvivelDataFormatException();
                }
                if(BitConverter.IsLittleEndian)
                {
                    Array.Reverse(tmp);
                }

                UInt16 length = BitConverter.ToUInt16( tmp, 0);
                List<Byte> data = working.GetRange(2, Math.Min(length, working.Count - 2));

                if (data.Count < length)
                {
                    throw new VelvivelDataFormatException();
                }

                ret.Add(data.ToArray());
                // Removes the prefix and body together. Example: 00 03 AA BB CC removes 5 bytes.
                working.RemoveRange(0, 2+length);
            }

            return ret;
        }


        public override void CalcFrameLength()
        {
            // Uses the same 7 fixed bytes as the constructor, for every status.
            Byte[] byteValue = System.BitConverter.GetBytes((UInt16)(7 + this.parameterLength));
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(byteValue);
            }
            this.FrameLength = byteValue;
        }
    }


}
