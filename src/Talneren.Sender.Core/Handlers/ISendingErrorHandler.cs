/*
 * Callback taking a connection and an ISendingError, registered through SetSendingErrorHandler.
 */
namespace Talneren.Sender.Core.Handlers
{
    public interface ISendingErrorHandler
    {
        void Handle(IProviderConnection connection, ISendingError error);
    }
}
