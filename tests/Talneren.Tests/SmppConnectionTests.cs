/*
 * Tests SMPP connections from SmppConnectionFactory against a fresh SmscServer that each test
 * starts on a free loopback port. Open takes the pooled connection for the test's properties,
 * makes the Recorder every handler, opens it and by default waits for Connected. Checks compare
 * what the Recorder collected with the lines the SMSC printed into a shared StringWriter. Dispose
 * removes the pooled connection before stopping the SMSC, so the next test gets a new connection.
 * WaitFor polls a condition every 20 ms and is shared with the RabbitMQ tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Smsc;
using Talneren.Sender.Core;
using Talneren.Sender.Core.Handlers;
using Talneren.Sender.Smpp;
using Xunit;

namespace Talneren.Tests
{
    /// <summary>
    /// Each test goes through SmppConnectionFactory against its own SMSC stand-in.
    /// </summary>
    public class SmppConnectionTests : IDisposable
    {
        /// <summary>
        /// The SMSC's printed lines collect here. They are written only through _output and read
        /// only through Printed.
        /// </summary>
        private readonly StringWriter _printed = new StringWriter();
        private readonly TextWriter _output;
        private readonly Recorder _recorder = new Recorder();
        private readonly SmppConnectionProperties _props;
        private SmscServer _smsc;

        public SmppConnectionTests()
        {
            _output = TextWriter.Synchronized(_printed);
            // Port 0 lets the operating system pick a free port. _props reads the chosen port from
            // Port after Start.
            _smsc = new SmscServer(0, "smppclient", "secret", _output);
            _smsc.Start();
            _props = new SmppConnectionProperties { Host = "127.0.0.1", Port = _smsc.Port, SystemId = "smppclient", Password = "secret" };
        }

        public void Dispose()
        {
            // Removing the connection from the pool also closes it, as the pool test shows by its
            // last state, Closed. The next test then cannot reuse it.
            SmppConnectionFactory.RemoveConnection(_props);
            _smsc.Dispose();
        }

        [Fact]
        public void Open_ReportsConnectingThenConnected()
        {
            Open();
            Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Connected }, _recorder.States);
        }

        [Fact]
        public void SendMessage_SubmitsEachMessageWithItsTonAndNpiAtMostMaxSpeed()
        {
            // At 5 a second, 5 messages need 4 gaps of 200 ms, which is 800 ms; the check accepts
            // 750 ms or more.
            _props.MaxSpeed = 5;
            _props.Ton = TypeOfNumber.Aphanumeric;
            _props.Npi = NumberingPlanIndicator.Unknown;
            var connection = Open();
            var messages = Enumerable.Range(1, 5).Select(i => Message("+4915100000" + i)).ToList();
            messages[4].Ton = TypeOfNumber.National;
            messages[4].Npi = NumberingPlanIndicator.Unknown;
            var stopwatch = Stopwatch.StartNew();

            messages.ForEach(connection.SendMessage);

            WaitFor(() => _recorder.Sent.Count == 5);
            Assert.True(stopwatch.ElapsedMilliseconds >= 750, "5 messages at 5 a second take at least 4 gaps of 200 ms");
            // List equality also checks order, so success reports must come in the order the
            // messages were sent.
            Assert.Equal(messages, _recorder.Sent);
            // The SMSC prints each source ton and npi as numbers, so the printed lines show what
            // every submit_sm carried. Four lines are expected with 1/1, and message 5, with its
            // own Ton and Npi, with 2/0.
            Assert.Equal(4, Regex.Matches(Printed(), @" 1/1/Talneren -> \+4915100000\d: Hello").Count);
            Assert.Contains(" 2/0/Talneren -> +49151000005: Hello", Printed());
        }

        [Fact]
        public void DeliveryReceipt_ReachesTheSentMessageWithTheSmscId()
        {
            var message = Message("+491510000001");
            var unreceipted = Message("+491510000002");
            // Without a receipt request the SMSC sends neither deliver_sm for this message, so
            // only the first message ends up in Delivered.
            unreceipted.RegisterDeliveryNotification = false;
            var connection = Open();

            connection.SendMessage(message);
            connection.SendMessage(unreceipted);

            WaitFor(() => _recorder.Delivered.Count == 1 && _recorder.Sent.Count == 2);
            Assert.Same(message, _recorder.Delivered[0]);
            // The fresh SMSC numbers its first message 1, and that message's printed line starts
            // the output. A match with ProviderMessageId shows the id from submit_sm_resp was
            // stored on the message.
            Assert.StartsWith(message.ProviderMessageId + " ", Printed());
            // Nothing stays stored once its receipt came or when none was asked for.
            var stored = (IEnumerable) typeof(SmppConnection).GetField("_sentMessages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
            Assert.Empty(stored);
        }

        [Fact]
        public void ReadReceipt_GivesAMessageWithTheSmscIdAndReadDate()
        {
            Open().SendMessage(Message("+491510000001"));

            // The read acknowledgement is the second deliver_sm the SMSC sends, with esm_class
            // 0x10. The SMSC writes its dates only to the minute.
            WaitFor(() => _recorder.Read.Count == 1);
            var read = Assert.IsType<SimpleTextMessage>(_recorder.Read[0]);
            Assert.StartsWith(read.ProviderMessageId + " ", Printed());
            Assert.Equal(DateTime.Now, read.ReadDate, TimeSpan.FromMinutes(2));
        }

        [Fact]
        public void SendMessage_ReportsRefusedMessagesAndThrowsWhenNotConnected()
        {
            var connection = SmppConnectionFactory.GetConnection(_props);
            // This connection was never opened, so SendMessage throws ConnectionException. Because
            // the next call still gets ArgumentNullException on the same unopened connection, the
            // null check must come before the connection check.
            Assert.Throws<ConnectionException>(() => connection.SendMessage(Message("+491510000001")));
            Assert.Throws<ArgumentNullException>(() => connection.SendMessage(null));
            // An empty destination makes the SMSC answer submit_sm with InvalidDestinationAddress.
            // The connection must report that to the error handler and never as sent.
            var message = Message("");

            Open().SendMessage(message);

            WaitFor(() => _recorder.Errors.Count == 1);
            Assert.Same(message, _recorder.Errors[0].Message);
            Assert.NotNull(_recorder.Errors[0].Exception);
            Assert.Empty(_recorder.Sent);
        }

        [Fact]
        public void CancelSendingSession_DropsTheQueuedMessagesOfThatSession()
        {
            _props.MaxSpeed = 5;
            var connection = Open();
            // At 5 a second, messages 2 and 3 of this session are still waiting behind the first
            // when CancelSendingSession runs. Only first and last are expected to reach the SMSC.
            var session = new Session { Id = "campaign", LastSession = "2", CurrentSession = "2" };
            var first = Message("+491510000001");
            var last = Message("+491510000004");

            connection.SendMessage(first);
            connection.SendMessage(Message("+491510000002", session));
            connection.SendMessage(Message("+491510000003", session));
            connection.CancelSendingSession(session);
            connection.SendMessage(last);

            WaitFor(() => _recorder.Sent.Count == 2);
            Assert.Equal(new IMessage[] { first, last }, _recorder.Sent);
        }

        [Fact]
        public void Open_RetriesAfterGrowingDelaysUntilTheSmscAnswers()
        {
            // With the SMSC stopped, Open(false) returns without Connected and the connection
            // keeps retrying. Two Closed states mean two failed attempts.
            _smsc.Dispose();
            Open(false);
            WaitFor(() => _recorder.States.Count(s => s == ConnectionState.Closed) == 2);
            // The new SMSC listens on the same port, so the retrying connection finds it without
            // new properties.
            _smsc = new SmscServer(_props.Port, "smppclient", "secret", _output);
            _smsc.Start();

            // 10 s instead of the default 5 leaves room for the second, longer retry delay.
            WaitFor(() => _recorder.States.Contains(ConnectionState.Connected), 10);
            SmppConnectionFactory.GetConnection(_props).SendMessage(Message("+491510000001"));

            WaitFor(() => _recorder.Sent.Count == 1);
            // Times has one entry per state at the same index, so the indices of Closed pick out
            // when each attempt failed.
            var closed = Enumerable.Range(0, _recorder.States.Count).Where(i => _recorder.States[i] == ConnectionState.Closed).Select(i => _recorder.Times[i]).ToList();
            // The first delay is about 3 s (2.8 to 4). The time from the second failure to the
            // last recorded state is about 5 s (4.8 to 6.5), so the delays grow.
            Assert.InRange((closed[1] - closed[0]).TotalSeconds, 2.8, 4);
            Assert.InRange((_recorder.Times.Last() - closed[1]).TotalSeconds, 4.8, 6.5);
        }

        [Fact]
        public void Pool_SharesOneConnectionPerHostPortAndSystemIdUntilRemoved()
        {
            var connection = Open();
            // Only the password differs, yet the pool returns the same connection, so its key is
            // host, port and system id.
            var samePool = new SmppConnectionProperties { Host = _props.Host, Port = _props.Port, SystemId = _props.SystemId, Password = "other" };
            Assert.Same(connection, SmppConnectionFactory.GetConnection(samePool));

            // Removing by the other properties still removes and closes the shared connection.
            SmppConnectionFactory.RemoveConnection(samePool);

            Assert.Equal(ConnectionState.Closed, _recorder.States.Last());
            Assert.NotSame(connection, SmppConnectionFactory.GetConnection(_props));
        }

        private IProviderConnection Open(bool waitForConnected = true)
        {
            var connection = SmppConnectionFactory.GetConnection(_props);
            // Handlers are set before Open so that the Connecting state is recorded too.
            connection.SetConnectionStateChangeHandler(_recorder);
            connection.SetSuccessSentHandler(_recorder);
            connection.SetDeliveryNotificationHandler(_recorder);
            connection.SetReadNotificationHandler(_recorder);
            connection.SetSendingErrorHandler(_recorder);
            connection.Open();
            if (waitForConnected) WaitFor(() => _recorder.States.Contains(ConnectionState.Connected));
            return connection;
        }

        private static SimpleTextMessage Message(string destination, ISession session = null)
        {
            return new SimpleTextMessage { SourceAddress = "Talneren", DestinationAddress = destination, Text = "Hello", Session = session };
        }

        private string Printed()
        {
            // TextWriter.Synchronized locks the wrapper itself on each call. Locking _output here
            // keeps the SMSC threads' WriteLine out while the StringWriter is read.
            lock (_output)
            {
                return _printed.ToString();
            }
        }

        /// <summary>
        /// Fails through Assert with "timed out" once the limit passes, checking the condition
        /// every 20 ms until then.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int seconds = 5)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The connection calls these handlers on its own threads while the test reads the lists.
        /// Each Handle locks the Recorder so that States and Times grow together and keep matching
        /// indices.
        /// </summary>
        private class Recorder : IConnectionStateChangeHandler, ISuccessSentHandler, IDeliveryHandler, IReadHandler, ISendingErrorHandler
        {
            public readonly List<ConnectionState> States = new List<ConnectionState>();
            public readonly List<DateTime> Times = new List<DateTime>();
            public readonly List<IMessage> Sent = new List<IMessage>();
            public readonly List<IMessage> Delivered = new List<IMessage>();
            public readonly List<IMessage> Read = new List<IMessage>();
            public readonly List<ISendingError> Errors = new List<ISendingError>();

            public void Handle(IProviderConnection connection, ConnectionState state)
            {
                lock (this)
                {
                    // UtcNow timestamps are compared only with each other, to measure the retry
                    // delays.
                    Times.Add(DateTime.UtcNow);
                    States.Add(state);
                }
            }

            void ISuccessSentHandler.Handle(IProviderConnection connection, IMessage message)
            {
                lock (this) Sent.Add(message);
            }

            void IDeliveryHandler.Handle(IProviderConnection connection, IMessage message)
            {
                lock (this) Delivered.Add(message);
            }

            void IReadHandler.Handle(IProviderConnection connection, IMessage message)
            {
                lock (this) Read.Add(message);
            }

            public void Handle(IProviderConnection connection, ISendingError error)
            {
                lock (this) Errors.Add(error);
            }
        }
    }
}
