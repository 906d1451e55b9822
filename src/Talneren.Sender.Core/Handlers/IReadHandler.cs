/*
 * Callback taking a connection and a message, registered through SetReadNotificationHandler.
 */
namespace Talneren.Sender.Core.Handlers
{
    public interface IReadHandler
    {
        void Handle(IProviderConnection connection, IMessage message);
    }
}
