/*
 * Drives one SMPP connection from the command line. Main registers the single Program object for
 * all five handler kinds, opens the connection and blocks until a Connected state is reported. It
 * then sends one message for each stdin line until end of input, counting them. The read-receipt
 * and sending-error handlers bump a shared counter, and Main polls it until it reaches the count
 * or about 30 seconds pass, then removes the connection.
 */
using System;
using System.Threading;
using Talneren.Sender.Core;
using Talneren.Sender.Core.Handlers;
using Talneren.Sender.Smpp;

namespace SmppSend
{
    /// <summary>
    /// Sends one message for each standard-input line "destination text" and prints what the
    /// five handlers get. Arguments: host port systemId password source.
    /// </summary>
    internal class Program : IConnectionStateChangeHandler, ISuccessSentHandler, IDeliveryHandler, IReadHandler, ISendingErrorHandler
    {
        private readonly ManualResetEventSlim _connected = new ManualResetEventSlim();
        /// <summary>
        /// Number of messages that reached a final outcome, written by handler threads with
        /// Interlocked and read by Main with Volatile.Read.
        /// </summary>
        private int _finished;

        private static void Main(string[] args)
        {
            var props = new SmppConnectionProperties { Host = args[0], Port = int.Parse(args[1]), SystemId = args[2], Password = args[3] };
            var connection = SmppConnectionFactory.GetConnection(props);
            var handlers = new Program();
            connection.SetConnectionStateChangeHandler(handlers);
            connection.SetSuccessSentHandler(handlers);
            connection.SetDeliveryNotificationHandler(handlers);
            connection.SetReadNotificationHandler(handlers);
            connection.SetSendingErrorHandler(handlers);
            connection.Open();
            // No timeout here, so if Connected is never reported, Main waits forever.
            handlers._connected.Wait();

            var session = new Session { Id = "SmppSend", LastSession = "1", CurrentSession = "1" };
            var count = 0;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splits at the first space only, so "123 hi there" gives destination "123" and
                // text "hi there", while a line with no space sends empty text.
                var parts = line.Split(new[] { ' ' }, 2);
                connection.SendMessage(new SimpleTextMessage
                {
                    SourceAddress = args[4],
                    DestinationAddress = parts[0],
                    Text = parts.Length > 1 ? parts[1] : "",
                    Session = session
                });
                count++;
            }

            // Each message ends with a read receipt or a sending error.
            for (var i = 0; i < 300 && Volatile.Read(ref handlers._finished) < count; i++)
            {
                // 300 rounds of 100 ms cap the wait at about 30 seconds, and messages that never
                // get a receipt or an error simply end the wait there.
                Thread.Sleep(100);
            }
            SmppConnectionFactory.RemoveConnection(props);
        }

        public void Handle(IProviderConnection connection, ConnectionState state)
        {
            Console.WriteLine("State: {0}", state);
            if (state == ConnectionState.Connected) _connected.Set();
        }

        void ISuccessSentHandler.Handle(IProviderConnection connection, IMessage message)
        {
            // The cast throws InvalidCastException if the message is not a TextMessage.
            Console.WriteLine("Sent: {0} {1}", message.DestinationAddress, ((TextMessage) message).ProviderMessageId);
        }

        void IDeliveryHandler.Handle(IProviderConnection connection, IMessage message)
        {
            Console.WriteLine("Delivered: {0} {1}", message.DestinationAddress, ((TextMessage) message).ProviderMessageId);
        }

        void IReadHandler.Handle(IProviderConnection connection, IMessage message)
        {
            var textMessage = (TextMessage) message;
            Console.WriteLine("Read: {0} {1}", textMessage.ProviderMessageId, textMessage.ReadDate);
            Interlocked.Increment(ref _finished);
        }

        public void Handle(IProviderConnection connection, ISendingError error)
        {
            Console.WriteLine("Error: '{0}' {1}", error.Message.DestinationAddress, error.Exception.Message);
            Interlocked.Increment(ref _finished);
        }
    }
}
