namespace Talneren.SMSSender.Creatio.EventHandlers
{
    /// <summary>
    /// Marks the host's SMS-status handler, which also implements
    /// IIntegrationEventHandler&lt;SmsStatusUpdatedEvent&gt;.
    /// </summary>
    public interface ISmsStatusUpdatedEventHandler
    {
    }
}
