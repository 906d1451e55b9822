/*
 * Callback taking a connection and a message, registered through SetSuccessSentHandler.
 */
namespace Talneren.Sender.Core.Handlers
{
    public interface ISuccessSentHandler
    {
        void Handle(IProviderConnection connection, IMessage message);
    }
}
