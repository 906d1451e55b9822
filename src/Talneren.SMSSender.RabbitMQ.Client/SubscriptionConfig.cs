using System;
using System.Collections.Generic;
using Talneren.SMSSender.IntegrationEvents.Common.Events;

namespace Talneren.SMSSender.RabbitMQ.Client
{
    /// <summary>
    /// Pairs each event name, used as the routing key, with the event type and its callback.
    /// </summary>
    public class SubscriptionConfig
    {
        internal Dictionary<string, KeyValuePair<Type, Action<IntegrationEvent>>> Subscriptions { get; } =
            new Dictionary<string, KeyValuePair<Type, Action<IntegrationEvent>>>();

        public void Subscribe<T>(string eventName, Action<T> handler) where T : IntegrationEvent
        {
            Subscriptions[eventName] = new KeyValuePair<Type, Action<IntegrationEvent>>(typeof(T), e => handler((T) e));
        }
    }
}
