/*
 * Mutable message contract: destination and source addresses, text, a delivery-notification flag
 * and an ISession.
 */
namespace Talneren.Sender.Core
{
    public interface IMessage
    {
        string DestinationAddress { get; set; }
        string SourceAddress { get; set; }
        string Text { get; set; }
        bool RegisterDeliveryNotification { get; set; }

        ISession Session { get; set; }
    }
}
