/*
 * Holds one process-wide set of RabbitMQ event buses and passes incoming status events to handler
 * objects supplied by the caller. Callers get the shared object through GetInstance and then call
 * InitConnections with the connection options and two handlers. InitConnections builds three buses
 * that share host, credentials, virtual host and exchange, each bound to its own queue. It
 * subscribes two of those buses to event names and registers all three in Buses under fixed keys.
 * Incoming events go through the private generic methods, which check the type and forward to the
 * stored handlers, and Dispose releases the shared instance's buses.
 */
using Microsoft.Extensions.Logging;
using Talneren.SMSSender.Creatio.EventHandlers;
using Talneren.SMSSender.IntegrationEvents.Common.Events;
using Talneren.SMSSender.IntegrationEvents.Sms;
using Talneren.SMSSender.RabbitMQ.Client;
using Talneren.SMSSender.RabbitMQ.Client.EventBusRabbitMq;
using System;

namespace Talneren.SMSSender.Creatio
{
    public class RabbitConnection : IDisposable
    {

        /// <summary>
        /// Keyed collection of buses; InitConnections fills it under "Sms", "SmsStatusChanged" and
        /// "ProviderStatusChanged".
        /// </summary>
        public RabbitMQEventBuses Buses { get; set; } = new RabbitMQEventBuses(null);

        internal ISmppConnectionStatusEventHandler _smppConnectionStatusEventHandler;
        internal ISmsStatusUpdatedEventHandler _smsStatusUpdatedEventHandler;
        private static RabbitConnection instance;
        /// <summary>
        /// Private, so the only instance is the one GetInstance creates; the handler methods bound
        /// to this therefore read the fields that InitConnections sets on the shared instance.
        /// </summary>
        private RabbitConnection()
        {

        }

        public static RabbitConnection GetInstance()
        {
            // Creates the instance on the first call; every later call returns that same object.
            if (instance == null)
            {
                instance = new RabbitConnection();
            }
            return instance;
        }
        public void InitConnections(RabbitOptions rabbitOptions, ISmppConnectionStatusEventHandler smppConnectionStatusEventHandler, ISmsStatusUpdatedEventHandler smsStatusUpdatedEventHandler)
        {

            RabbitConnection sharedInstance = RabbitConnection.GetInstance();
            sharedInstance._smppConnectionStatusEventHandler = smppConnectionStatusEventHandler;
            sharedInstance._smsStatusUpdatedEventHandler = smsStatusUpdatedEventHandler;

            // Bus for the SMS queue; it gets no subscription here and is only registered in Buses.
            var messageSenderBus = new EventBusRabbitMq(
                 new RabbitMqOptions
                 {
                     HostName = rabbitOptions.HostName,
                     UserName = rabbitOptions.UserName,
                     Password = rabbitOptions.Password,
                     QueueName = rabbitOptions.QueueName_Sms,
                     VirtualHost = rabbitOptions.VirtualHost,
                     ExchangeName = "talneren.smssender"
                 }, null);
            EventBusRabbitMq smppConnectionStateUpdatedBus = new EventBusRabbitMq(
                 new RabbitMqOptions
                 {
                     HostName = rabbitOptions.HostName,
                     UserName = rabbitOptions.UserName,
                     Password = rabbitOptions.Password,
                     QueueName = rabbitOptions.QueueName_SmppConnectionStateUpdated,
                     VirtualHost = rabbitOptions.VirtualHost,
                     ExchangeName = "talneren.smssender"
                 }, null);
            EventBusRabbitMq smsStatusUpdatedBus = new EventBusRabbitMq(
                  new RabbitMqOptions
                  {
                      HostName = rabbitOptions.HostName,
                      UserName = rabbitOptions.UserName,
                      Password = rabbitOptions.Password,
                      QueueName = rabbitOptions.QueueName_SmsStatusUpdated,
                      VirtualHost = rabbitOptions.VirtualHost,
                      ExchangeName = "talneren.smssender"
                  }, null);
            #region RabbitMQ Subscribers
            // Each SubscriptionConfig maps an event-name string to the generic handler method,
            // closed over the concrete event type.
            var smsStatusUpdatedSubscriber = new SubscriptionConfig();
            smsStatusUpdatedSubscriber.Subscribe<SmsStatusUpdatedEvent>(
                "SmsStatusUpdatedEvent", SmsStatusUpdatedEventHandler);

            var smppConnectionStateUpdatedBusSubscriber = new SubscriptionConfig();
            smppConnectionStateUpdatedBusSubscriber.Subscribe<SmppConnectionStatusEvent>(
                "ConnectionStatusEvent", SmppConnectionStatusEventHandler);
            #endregion
            smppConnectionStateUpdatedBus.Subscribe(smppConnectionStateUpdatedBusSubscriber);
            smsStatusUpdatedBus.Subscribe(smsStatusUpdatedSubscriber);
            sharedInstance.Buses.AddEventBus("Sms", messageSenderBus);
            sharedInstance.Buses.AddEventBus("SmsStatusChanged", smsStatusUpdatedBus);
            sharedInstance.Buses.AddEventBus("ProviderStatusChanged", smppConnectionStateUpdatedBus);
        }
        private void SmsStatusUpdatedEventHandler<T>(T e) where T : IntegrationEvent
        {
            // Events of any other type are ignored; a matching event is forwarded, which requires
            // the stored handler to implement IIntegrationEventHandler<SmsStatusUpdatedEvent>, or
            // the cast throws.
            if (e is SmsStatusUpdatedEvent smsStatusUpdatedEvent)
            {
                ((IIntegrationEventHandler<SmsStatusUpdatedEvent>)_smsStatusUpdatedEventHandler).Handle(smsStatusUpdatedEvent);
            }
        }
        private void SmppConnectionStatusEventHandler<T>(T e) where T : IntegrationEvent
        {
            // Same pattern for connection status: the stored handler must implement
            // IIntegrationEventHandler<SmppConnectionStatusEvent>.
            if (e is SmppConnectionStatusEvent smppConnectionStatusEvent)
            {
                ((IIntegrationEventHandler<SmppConnectionStatusEvent>)_smppConnectionStatusEventHandler).Handle(smppConnectionStatusEvent);
            }
        }

        public void Dispose()
        {
            // Acts on the static instance, so calling it through any reference disposes the one
            // shared set of buses.
            if (instance != null)
            {
                instance.Buses.Dispose();
            }
        }
    }
}
