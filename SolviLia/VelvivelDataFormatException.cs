using System;

namespace SolviLia
{
    /// <summary>
    /// Raised when a frame's bytes do not match the expected layout.
    /// </summary>
    class VelvivelDataFormatException : Exception
    {
        public VelvivelDataFormatException(string msg): base(msg){}
        public VelvivelDataFormatException() : base("Illegal format.") { }
    }
}
