/*
 * Read-only ISendingError that keeps the exception and message given to its constructor.
 */
using System;

namespace Talneren.Sender.Core
{
    public class SendingError : ISendingError
    {
        /// <summary>
        /// Arguments are stored as given; null is not checked.
        /// </summary>
        public SendingError(Exception exception, IMessage message)
        {
            Exception = exception;
            Message = message;
        }

        public Exception Exception { get; }
        public IMessage Message { get; }
    }
}
