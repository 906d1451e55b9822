/*
 * Key-value store that reads and writes IMessage instances by string key.
 */
namespace Talneren.Sender.Core
{
    public interface IMessageStorage
    {
        IMessage Get(string key);
        void Set(string key, IMessage value);
    }
}
