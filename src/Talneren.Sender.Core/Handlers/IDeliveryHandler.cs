/*
 * Callback taking a connection and a message, registered through SetDeliveryNotificationHandler.
 */
namespace Talneren.Sender.Core.Handlers
{
    public interface IDeliveryHandler
    {
        void Handle(IProviderConnection connection, IMessage message);
    }
}
