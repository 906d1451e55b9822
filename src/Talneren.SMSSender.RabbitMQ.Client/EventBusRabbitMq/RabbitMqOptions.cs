/*
 * Settings that EventBusRabbitMq reads to connect, declare its durable direct exchange and queue,
 * bind, and publish.
 */
namespace Talneren.SMSSender.RabbitMQ.Client.EventBusRabbitMq
{
    public class RabbitMqOptions
    {
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string VirtualHost { get; set; }
        public string ExchangeName { get; set; }
        public string QueueName { get; set; }
    }
}
