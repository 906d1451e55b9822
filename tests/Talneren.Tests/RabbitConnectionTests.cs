/*
 * Checks the shared RabbitConnection singleton against a RabbitMQ broker on localhost. The fixture
 * initialises it once for the test class, registers itself as both incoming-event handler, and
 * puts every handled event into one blocking collection. Tests publish through the bus named Sms,
 * then either wait in that collection for the event with their own Id or read the exchange over a
 * separate connection. Tests run in declaration order because the last one disposes the singleton,
 * and the others publish through it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using Talneren.SMSSender.Creatio;
using Talneren.SMSSender.Creatio.EventHandlers;
using Talneren.SMSSender.IntegrationEvents.Common.Events;
using Talneren.SMSSender.IntegrationEvents.Sms;
using Talneren.SMSSender.RabbitMQ.Client;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Talneren.Tests
{
    /// <summary>
    /// Joins the shared RabbitConnection once, as the CRM does.
    /// </summary>
    public class RabbitConnectionFixture : ISmsStatusUpdatedEventHandler, IIntegrationEventHandler<SmsStatusUpdatedEvent>,
        ISmppConnectionStatusEventHandler, IIntegrationEventHandler<SmppConnectionStatusEvent>
    {
        /// <summary>
        /// InitConnections gets these options, and the queue test checks these three names against
        /// the broker, so a renamed queue here must still be created by InitConnections.
        /// </summary>
        public readonly RabbitOptions Options = new RabbitOptions
        {
            HostName = "localhost",
            UserName = "guest",
            Password = "guest",
            QueueName_Sms = "talneren.tests.sms",
            QueueName_SmsStatusUpdated = "talneren.tests.sms.status",
            QueueName_SmppConnectionStateUpdated = "talneren.tests.smpp.connection"
        };

        /// <summary>
        /// Both Handle methods add to this collection from whatever thread the connection calls
        /// them on, and WaitFor blocks on it until something arrives.
        /// </summary>
        public readonly BlockingCollection<IntegrationEvent> Received = new BlockingCollection<IntegrationEvent>();

        /// <summary>
        /// IClassFixture builds this once for the whole test class. Passing the fixture as both
        /// handlers routes status and connection events alike into Received.
        /// </summary>
        public RabbitConnectionFixture()
        {
            RabbitConnection.GetInstance().InitConnections(Options, this, this);
        }

        public void Handle(SmsStatusUpdatedEvent @event)
        {
            // An event whose CreationDate is MinValue makes the handler throw, so it never reaches
            // Received. The failing-handler test relies on this to check that a later event still
            // gets through.
            if (@event.CreationDate == DateTime.MinValue) throw new InvalidOperationException("A handler that fails");
            Received.Add(@event);
        }

        public void Handle(SmppConnectionStatusEvent @event)
        {
            Received.Add(@event);
        }

        /// <summary>
        /// Events with another Id are taken and dropped, so leftovers from earlier tests are
        /// consumed here. Each TryTake waits up to 10 s, so the timeout comes only after 10 s with
        /// no event at all, not after 10 s in total.
        /// </summary>
        public IntegrationEvent WaitFor(Guid id)
        {
            IntegrationEvent received;
            while (Received.TryTake(out received, 10000))
            {
                if (received.Id == id) return received;
            }
            throw new TimeoutException("The event did not arrive");
        }
    }

    /// <summary>
    /// Runs a class's tests in the order they are written.
    /// </summary>
    public class DeclarationOrder : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // Sorting by each method's metadata token follows the order of the methods in the
            // class. That order puts Dispose_ClosesTheBuses, declared last, after every test that
            // still needs the connection.
            return testCases.OrderBy(c => c.TestMethod.Method.ToRuntimeMethod().MetadataToken);
        }
    }

    /// <summary>
    /// The dispose test comes last, since all tests share the one RabbitConnection.
    /// </summary>
    [TestCaseOrderer("Talneren.Tests.DeclarationOrder", "Talneren.Tests")]
    public class RabbitConnectionTests : IClassFixture<RabbitConnectionFixture>
    {
        private readonly RabbitConnectionFixture _fixture;

        public RabbitConnectionTests(RabbitConnectionFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void InitConnections_DeclaresTheThreeQueuesAndTheExchange()
        {
            // A separate connection is used so that the passive checks leave the shared
            // RabbitConnection untouched.
            using (var connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                // A passive declare throws OperationInterruptedException when the exchange or
                // queue is missing. The test therefore passes only if InitConnections created all
                // four.
                channel.ExchangeDeclarePassive("talneren.smssender");
                channel.QueueDeclarePassive(_fixture.Options.QueueName_Sms);
                channel.QueueDeclarePassive(_fixture.Options.QueueName_SmsStatusUpdated);
                channel.QueueDeclarePassive(_fixture.Options.QueueName_SmppConnectionStateUpdated);
            }
        }

        [Fact]
        public void SmsStatusUpdatedEvent_ReachesTheStatusHandlerAfterAFailingOne()
        {
            var failing = new SmsStatusUpdatedEvent { CreationDate = DateTime.MinValue };
            var sent = new SmsStatusUpdatedEvent();

            // Both events go to the same handler in this order. Only the second is waited for, so
            // the test shows delivery goes on after the handler threw for the first.
            Publish("SmsStatusUpdatedEvent", failing);
            Publish("SmsStatusUpdatedEvent", sent);

            var received = Assert.IsType<SmsStatusUpdatedEvent>(_fixture.WaitFor(sent.Id));
            Assert.Equal(sent.CreationDate, received.CreationDate);
        }

        [Fact]
        public void SmppConnectionStatusEvent_ReachesTheConnectionStatusHandler()
        {
            var sent = new SmppConnectionStatusEvent();

            // The event name given here is ConnectionStatusEvent, not the class name, yet the
            // event must still reach the SmppConnectionStatusEvent handler.
            Publish("ConnectionStatusEvent", sent);

            Assert.IsType<SmppConnectionStatusEvent>(_fixture.WaitFor(sent.Id));
        }

        [Fact]
        public void SmsBus_PublishesTheEventAsJsonToTheExchange()
        {
            using (var connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                // QueueDeclare with no arguments makes a server-named, exclusive, auto-delete
                // queue. Bound by the routing key OutgoingTestEvent, it catches a copy of what the
                // bus publishes to the exchange.
                var queue = channel.QueueDeclare().QueueName;
                channel.QueueBind(queue, "talneren.smssender", "OutgoingTestEvent");
                var sent = new SmsStatusUpdatedEvent();

                Publish("OutgoingTestEvent", sent);

                BasicGetResult result = null;
                // BasicGet returns null while the queue is empty, so it is polled until a message
                // arrives. autoAck true removes the message on read.
                SmppConnectionTests.WaitFor(() => (result = channel.BasicGet(queue, true)) != null);
                // Only checks that the Id's text appears in the UTF-8 body, not the rest of the
                // JSON.
                Assert.Contains(sent.Id.ToString(), Encoding.UTF8.GetString(result.Body.ToArray()));
            }
        }

        [Fact]
        public void Dispose_ClosesTheBuses()
        {
            // The bus is taken before Dispose so the test still holds it afterwards. Publishing on
            // it after the close must throw AlreadyClosedException.
            var bus = RabbitConnection.GetInstance().Buses.GetEventBus("Sms");

            RabbitConnection.GetInstance().Dispose();

            Assert.Throws<AlreadyClosedException>(() => bus.Publish("SmsStatusUpdatedEvent", new SmsStatusUpdatedEvent()));
        }

        private static void Publish(string eventName, IntegrationEvent @event)
        {
            // Every test publishes on the bus named Sms; only the event name varies.
            RabbitConnection.GetInstance().Buses.GetEventBus("Sms").Publish(eventName, @event);
        }
    }
}
