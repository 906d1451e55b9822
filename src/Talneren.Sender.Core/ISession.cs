/*
 * Session contract with an Id plus LastSession and CurrentSession strings, all settable.
 */
namespace Talneren.Sender.Core
{
    public interface ISession
    {
        string Id { get; set; }
        string LastSession { get; set; }
        string CurrentSession { get; set; }
    }
}
