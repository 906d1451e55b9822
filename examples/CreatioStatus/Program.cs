/*
 * Runs a round trip through RabbitMQ. One Program object serves as both status handlers and is
 * passed to InitConnections, and the same process then publishes a status event and a connection
 * event on the "Sms" bus. Each Handle prints its event and sets its own ManualResetEventSlim. Main
 * waits on both of those before it disposes the connection.
 */
using System;
using System.Threading;
using Talneren.SMSSender.Creatio;
using Talneren.SMSSender.Creatio.EventHandlers;
using Talneren.SMSSender.IntegrationEvents.Common.Events;
using Talneren.SMSSender.IntegrationEvents.Sms;
using Talneren.SMSSender.RabbitMQ.Client;

namespace CreatioStatus
{
    /// <summary>
    /// Does the CRM's part: hands its handlers to RabbitConnection. Then, standing in for the
    /// sender service, publishes one event of each kind and waits until both handlers have printed.
    /// </summary>
    internal class Program : ISmsStatusUpdatedEventHandler, IIntegrationEventHandler<SmsStatusUpdatedEvent>,
        ISmppConnectionStatusEventHandler, IIntegrationEventHandler<SmppConnectionStatusEvent>
    {
        /// <summary>
        /// Set by the matching Handle, which may run on a thread other than Main's, so Main can
        /// block until then instead of sleeping a fixed time.
        /// </summary>
        private readonly ManualResetEventSlim _smsStatusPrinted = new ManualResetEventSlim();
        private readonly ManualResetEventSlim _connectionStatusPrinted = new ManualResetEventSlim();

        private static void Main()
        {
            var handlers = new Program();
            var connection = RabbitConnection.GetInstance();
            connection.InitConnections(new RabbitOptions
            {
                HostName = "localhost",
                UserName = "guest",
                Password = "guest",
                QueueName_Sms = "talneren.sms",
                QueueName_SmsStatusUpdated = "talneren.sms.status",
                QueueName_SmppConnectionStateUpdated = "talneren.smpp.connection"
            }, handlers, handlers);

            var bus = connection.Buses.GetEventBus("Sms");
            bus.Publish("SmsStatusUpdatedEvent", new SmsStatusUpdatedEvent());
            bus.Publish("ConnectionStatusEvent", new SmppConnectionStatusEvent());
            // Each wait gives up after 30 seconds and its result is ignored, so Main disposes the
            // connection after at most 60 seconds even if no event arrives.
            handlers._smsStatusPrinted.Wait(TimeSpan.FromSeconds(30));
            handlers._connectionStatusPrinted.Wait(TimeSpan.FromSeconds(30));
            connection.Dispose();
        }

        public void Handle(SmsStatusUpdatedEvent @event)
        {
            Print(@event);
            _smsStatusPrinted.Set();
        }

        public void Handle(SmppConnectionStatusEvent @event)
        {
            Print(@event);
            _connectionStatusPrinted.Set();
        }

        private static void Print(IntegrationEvent @event)
        {
            Console.WriteLine("{0} {1}", @event.GetType().Name, @event.Id);
        }
    }
}
