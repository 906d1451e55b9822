/*
 * Keeps named EventBusRabbitMq instances in a dictionary, so callers can fetch a bus by name, and
 * disposes every stored bus together.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Talneren.SMSSender.RabbitMQ.Client
{
    /// <summary>
    /// The buses of one process, each under the name it was added with.
    /// </summary>
    public class RabbitMQEventBuses : IDisposable
    {
        private readonly ILogger _logger;
        private readonly Dictionary<string, EventBusRabbitMq.EventBusRabbitMq> _buses = new Dictionary<string, EventBusRabbitMq.EventBusRabbitMq>();

        public RabbitMQEventBuses(ILogger logger)
        {
            _logger = logger;
        }

        public void AddEventBus(string name, EventBusRabbitMq.EventBusRabbitMq bus)
        {
            // Dictionary.Add throws ArgumentException on a duplicate name, so each name holds one
            // bus, and the log line runs only after a successful add.
            _buses.Add(name, bus);
            _logger?.LogInformation("Event bus {Name} added", name);
        }

        public EventBusRabbitMq.EventBusRabbitMq GetEventBus(string name)
        {
            // An unknown name throws KeyNotFoundException rather than returning null.
            return _buses[name];
        }

        public void Dispose()
        {
            foreach (var bus in _buses.Values)
            {
                bus.Dispose();
            }
        }
    }
}
