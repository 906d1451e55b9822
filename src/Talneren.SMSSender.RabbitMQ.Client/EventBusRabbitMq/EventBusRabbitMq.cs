using System;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Talneren.SMSSender.IntegrationEvents.Common.Events;

namespace Talneren.SMSSender.RabbitMQ.Client.EventBusRabbitMq
{
    /// <summary>
    /// One connection and channel on a durable direct exchange and one durable queue; events travel
    /// as JSON with the event name as routing key.
    /// </summary>
    public class EventBusRabbitMq : IDisposable
    {
        private readonly RabbitMqOptions _options;
        private readonly ILogger _logger;
        private readonly IConnection _connection;
        private readonly IModel _channel;

        public EventBusRabbitMq(RabbitMqOptions options, ILogger logger)
        {
            _options = options;
            _logger = logger;
            var factory = new ConnectionFactory
            {
                HostName = options.HostName,
                UserName = options.UserName,
                Password = options.Password,
                VirtualHost = options.VirtualHost
            };
            _connection = factory.CreateConnection();
            _channel = _connection.CreateModel();
            _channel.ExchangeDeclare(options.ExchangeName, ExchangeType.Direct, true);
            _channel.QueueDeclare(options.QueueName, true, false, false);
        }

        /// <summary>
        /// Binds the queue under each event name and hands each message to the callback its routing
        /// key picks; a failing callback is logged and the message acked all the same.
        /// </summary>
        public void Subscribe(SubscriptionConfig config)
        {
            foreach (var eventName in config.Subscriptions.Keys)
            {
                _channel.QueueBind(_options.QueueName, _options.ExchangeName, eventName);
            }
            var consumer = new EventingBasicConsumer(_channel);
            consumer.Received += (sender, args) =>
            {
                try
                {
                    var subscription = config.Subscriptions[args.RoutingKey];
                    var json = Encoding.UTF8.GetString(args.Body.ToArray());
                    subscription.Value((IntegrationEvent) JsonConvert.DeserializeObject(json, subscription.Key));
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Handling {EventName} failed", args.RoutingKey);
                }
                _channel.BasicAck(args.DeliveryTag, false);
            };
            _channel.BasicConsume(_options.QueueName, false, consumer);
        }

        public void Publish(string eventName, IntegrationEvent @event)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(@event));
            _channel.BasicPublish(_options.ExchangeName, eventName, null, body);
        }

        public void Dispose()
        {
            _channel.Close();
            _connection.Close();
        }
    }
}
