/*
 * Declares an exception type that carries a message and, optionally, the exception that caused it.
 */
using System;

namespace ESprawozdania.XAdES
{
    public class SignatureException : Exception
    {
        public SignatureException(String msg) : base
            (msg)
        {
        }

        /// <summary>
        /// The cause becomes InnerException, so its own message and stack trace stay available.
        /// </summary>
        public SignatureException(String msg, Exception innerException) : base
            (msg, innerException)
        {
        }
    }
}
