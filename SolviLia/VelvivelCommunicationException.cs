using System;

namespace SolviLia
{
    /// <summary>
    /// Raised when a send is tried before the communicator is started.
    /// </summary>
    class VelvivelCommunicationException : Exception
    {
        public VelvivelCommunicationException(string msg) : base(msg) { }
    }
}
