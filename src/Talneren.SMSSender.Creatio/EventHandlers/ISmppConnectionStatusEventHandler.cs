namespace Talneren.SMSSender.Creatio.EventHandlers
{
    /// <summary>
    /// Marks the host's gateway-connection handler, which also implements
    /// IIntegrationEventHandler&lt;SmppConnectionStatusEvent&gt;.
    /// </summary>
    public interface ISmppConnectionStatusEventHandler
    {
    }
}
