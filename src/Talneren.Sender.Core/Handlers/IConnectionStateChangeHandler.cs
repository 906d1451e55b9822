/*
 * Callback taking a connection and its new ConnectionState, registered through
 * SetConnectionStateChangeHandler.
 */
namespace Talneren.Sender.Core.Handlers
{
    public interface IConnectionStateChangeHandler
    {
        void Handle(IProviderConnection connection, ConnectionState state);
    }
}
