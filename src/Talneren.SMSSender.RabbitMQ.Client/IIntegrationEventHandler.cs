/*
 * Typed callback, which a handler class implements once per event type.
 */
namespace Talneren.SMSSender.RabbitMQ.Client
{
    public interface IIntegrationEventHandler<T>
    {
        void Handle(T @event);
    }
}
