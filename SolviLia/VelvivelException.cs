using System;
using System.Text;
using SolviLia.Properties;

namespace SolviLia
{
    /// <summary>
    /// Velvivel exception for Library users.
    /// </summary>
    public class VelvivelException : Exception
    {
        /// <summary>
        /// Set by nothing shown; the message text is what carries the error kind.
        /// </summary>
        private VelvivelExceptions exception { get; set; }
     
        internal VelvivelException()
        {
        }

        internal VelvivelException(string message) : base(message)
        {
        }

        /// <summary>
        /// The message is the resource string named after the enum member, formatted with args; a
        /// missing resource gives a null format, which String.Format rejects.
        /// </summary>
        internal VelvivelException(VelvivelExceptions exception, params object[] args) : this(String.Format(exceptionToString(exception), args))
        {
        }

        private static string exceptionToString(VelvivelExceptions exception)
        {
            return VelvivelExceptionMessages.ResourceManager.GetString(exception.ToString());
        }
    }
}
