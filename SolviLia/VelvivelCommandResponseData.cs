using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolviLia
{
    /// <summary>
    /// Response frame: SOF, 2-byte frame length, command code, sequence, status at offset 5,
    /// response data from offset 6, then 2 trailing bytes; 8 bytes with no data.
    /// </summary>
    class VelvivelCommandResponseData : VelvivelCommandData, IComparer<VelvivelCommandResponseData>, IComparable<VelvivelCommandResponseData>
    {
       
        /// <summary>
        /// Tracks the data span separately, because ResponseData's setter can change the frame
        /// size.
        /// </summary>
        private int responseDataLength;

        /// <summary>
        /// Status.
        /// </summary>
        public virtual Byte StatusCode
        {
            get
            {
                return  GetValue(5, 1)[0];
            }
            set
            {
                ReplaceValue(5, 1, new byte[] {value});
            }
        }

        /// <summary>
        /// Thye result of command execution.
        /// </summary>
        public virtual Byte[] ResponseData
        {
            get
            {
                return GetValue(6, responseDataLength);
            }
            set
            {
                // Replaces the old span with the new bytes, and only then records the new length;
                // reversing the order would replace the wrong span.
                ReplaceValue(6, responseDataLength, value);
                responseDataLength = value.Length;
            }
        }
        
        /// <summary>
        /// Creates VelvivelCommandResponseData object new.
        /// </summary>
        public VelvivelCommandResponseData() : this(new byte[]{0x01, 0x00, 0x08, 0x00, 0x00, 0x00, 0x00, 0x00})
        {
        }

        /// <summary>
        /// Creates a VelvivelCommandResponseData object with specified data.
        /// </summary>
        /// <param name="bytes"></param>
        public VelvivelCommandResponseData(byte[] bytes) : base(bytes)
        {
            // Everything beyond the 8 fixed bytes is response data, e.g. a 12-byte frame holds 4
            // data bytes.
            responseDataLength = bytes.Length - 8;

            if (responseDataLength < 0) throw new VelvivelDataFormatException();
        }


        /// <summary>
        /// Calculates FrameLength.
        /// </summary>
        public override void CalcFrameLength()
        {
            // Big-endian total length, e.g. 4 data bytes gives 12 and the bytes 0x00 0x0C.
            byte[] bytes = BitConverter.GetBytes((UInt16)(8 + responseDataLength));

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            FrameLength =  bytes;
        }

        /// <summary>
        /// Compare response command.
        /// </summary>
        /// <remarks>Implementation of IComparer</remarks>
        /// <param name="x">Command x</param>
        /// <param name="y">Command y</param>
        /// <returns></returns> 
        public int Compare(VelvivelCommandResponseData x, VelvivelCommandResponseData y)
        {
            // Orders frames by their RawString text, not numerically.
            return x.RawString.CompareTo(y.RawString);
        }

        /// <summary>
        /// Compares this command with another response command.
        /// </summary>
        /// <remarks>Implementation of IComparable</remarks>
        /// <param name="other"> command to compare.</param>
        /// <returns></returns>
        public int CompareTo(VelvivelCommandResponseData other)
        {
            return this.Compare(this, other);
        }

        /// <summary>
        /// Judges the command has the same ID and opt ID.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool IsSameAsOptID(VelvivelCommandResponseData other)
        {
            bool returnValue = (
                this.SOF == other.SOF && 
                this.EOF[0] == other.EOF[0] && 
                this.EOF[1] == other.EOF[1] && 
                this.CommandCode == other.CommandCode && 
                this.Sequence == other.Sequence &&                                     
                this.StatusCode == other.StatusCode
            );

            if (returnValue)
            {
                // Opt IDs are compared one way only: every pair of this frame must match in other,
                // but extra pairs in other are ignored.
                Dictionary<byte, byte> otherOptIDs = other.GetOptIDs();

                foreach (var optID in GetOptIDs())
                {
                    byte tmp;
                    
                    if (otherOptIDs.TryGetValue(optID.Key, out tmp))
                    {
                        if (optID.Value != tmp)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
                    
            return returnValue;
        }


        /// <summary>
        /// Determines wheather the response is error.
        /// </summary>
        /// <param name="other">Response to compare.</param>
        /// <returns></returns>
        public bool IsSameError(VelvivelCommandResponseData other)
        {
            return IsSameError(other, false);
        }


        /// <summary>
        /// Determines wheather the response is error.
        /// </summary>
        /// <param name="exact">Returns true only wether command codes and sequences are matched.</param>
        /// <returns></returns>
        public bool IsSameError(VelvivelCommandResponseData other, bool exact)
        {
            if (!exact)
            {
                // Without exact, any two frames sharing a status code count as the same error.
                return this.StatusCode == other.StatusCode;
            }
            else
            {
                return this.StatusCode == other.StatusCode &&
                    this.CommandCode == other.CommandCode &&
                    this.Sequence == other.Sequence;            
            }
        }


        /// <summary>
        /// Determines it is a response to a command but not an error.
        /// </summary>
        /// <returns></returns>
        public bool IsSameNotError(VelvivelCommandResponseData other)
        {
            return this.StatusCode == other.StatusCode &&
                           this.CommandCode == other.CommandCode &&
                           this.Sequence == other.Sequence;
        }

        /// <summary>
        /// Returns the opt IDs of the response data.
        /// </summary>
        /// <returns></returns>
        public Dictionary<byte, byte> GetOptIDs()
        {
            var optIDs = new Dictionary<byte, byte>();

            if (ResponseData != null)
            {
                // Response data is read as key/value byte pairs; a lone last byte is left out, and
                // a repeated key keeps its last value.
                for (int i = 0; i + 1 < responseDataLength; i += 2)
                {
                    optIDs[ResponseData[i]] = ResponseData[i + 1];
                }
            }

            return optIDs;
        }
    }
}
