/*
 * Plain ISession with auto-properties and no validation; every property starts as null.
 */
namespace Talneren.Sender.Core
{
    public class Session : ISession
    {
        public string Id { get; set; }
        public string LastSession { get; set; }
        public string CurrentSession { get; set; }
    }
}
