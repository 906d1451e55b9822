/*
 * Pairs a message with the exception reported for it, both read-only.
 */
using System;

namespace Talneren.Sender.Core
{
    public interface ISendingError
    {
        Exception Exception { get; }
        IMessage Message { get; }
    }
}
