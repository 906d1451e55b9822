/*
 * Exception subclass with only a parameterless and a message constructor, no inner-exception
 * overload.
 */
using System;

namespace Talneren.Sender.Core
{
    public class ConnectionException : Exception
    {
        public ConnectionException()
        {
        }

        public ConnectionException(string message)
            : base(message)
        {
        }
    }
}
