/*
 * Connection contract: exposes a ConnectionState, opens, sends messages, cancels a session's
 * sending, and takes one handler object per event kind. Being IDisposable, callers should dispose
 * it once finished.
 */
using System;
using Talneren.Sender.Core.Handlers;

namespace Talneren.Sender.Core
{
    public interface IProviderConnection : IDisposable
    {
        ConnectionState State { get; }

        void Open();
        void SendMessage(IMessage message);
        void CancelSendingSession(ISession session);

        /// <summary>
        /// Each setter takes one handler matching one of the five Handlers interfaces.
        /// </summary>
        void SetDeliveryNotificationHandler(IDeliveryHandler handler);
        void SetSendingErrorHandler(ISendingErrorHandler handler);
        void SetSuccessSentHandler(ISuccessSentHandler handler);
        void SetReadNotificationHandler(IReadHandler handler);
        void SetConnectionStateChangeHandler(IConnectionStateChangeHandler handler);
    }
}
