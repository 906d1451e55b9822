/*
 * Connection states numbered from 1, so default(ConnectionState), which is 0, matches no member.
 */
namespace Talneren.Sender.Core
{
    public enum ConnectionState
    {
        Connected = 1,
        Connecting = 2,
        Closed = 3
    }
}
