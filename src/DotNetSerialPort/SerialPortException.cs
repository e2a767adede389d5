/*
 * Defines an exception whose only input is a message passed to Exception.
 */
using System;

namespace IXVITO
{
    public class SerialPortException : Exception
    {
        /// <summary>
        /// The sole constructor, so every instance requires a message.
        /// </summary>
        public SerialPortException(string message)
            : base(message) { }
    }
}
