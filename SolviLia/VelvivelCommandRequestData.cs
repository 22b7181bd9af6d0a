using System;
using System.Linq;
using System.Text;

namespace SolviLia
{
    /// <summary>
    /// Request frame: 5 header bytes, parameters from offset 5, then 2 trailing bytes; 7 bytes with
    /// no parameters.
    /// </summary>
    class VelvivelCommandRequestData : VelvivelCommandData
    {
      
        private int parameterLength;


        /// <summary>
        /// Creates VelvivelCommandRequestData object new.
        /// </summary>
        public VelvivelCommandRequestData() : this(new Byte[] { 0x01, 0x00, 0x07, 0x00, 0x00, 0x00, 0x00 })
        {
            // Already set to 0 by the chained constructor, since the default frame has 7 bytes.
            parameterLength = 0;
        }
        
        /// <summary>
        /// Creates a VelvivelCommandRequestData object with specified data.
        /// </summary>
        /// <param name="rawData"></param>
        public VelvivelCommandRequestData(byte[] rawData) : base(rawData)
        {
            parameterLength = rawData.Length - 7;

            if (parameterLength < 0) throw new VelvivelDataFormatException("Data is too short.");
        }

       
        /// <summary>
        /// Set parameters.
        /// </summary>
        public virtual Byte[] Parameter
        {
            get
            {
                return GetValue(5, parameterLength);
            }
            set
            {
                // Replace the old span before updating the length, so the correct bytes are
                // removed.
                ReplaceValue(5, parameterLength, value);
                parameterLength = value.Length;
            }
        }

        /// <summary>
        /// Calculates FrameLength.
        /// </summary>
        public override void CalcFrameLength()
        {
            // Big-endian total length, e.g. 3 parameter bytes gives 10, written as 0x00 0x0A.
            byte[] bytes = BitConverter.GetBytes((UInt16)(7 + parameterLength));

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            FrameLength = bytes;
        }
    }
}
