using System;
using System.Linq;

namespace SolviLia
{
    /// <summary>
    /// Command frame that adds a one-byte sequence number at offset 4.
    /// </summary>
    internal abstract class VelvivelCommandData : VelvivelData
    {

        /// <summary>
        /// 通番（0-255)
        /// </summary>
        public virtual Byte Sequence
        {
            get
            {
                return GetValue(4, 1).First();
            }
            set
            {
                // A byte holds 0-255, so the sequence wraps within that range.
                ReplaceValue(4, 1, new Byte[] { value });
            }
        }

        public VelvivelCommandData(byte[] bytes)
            : base(bytes)
        {
        }


    }
}
