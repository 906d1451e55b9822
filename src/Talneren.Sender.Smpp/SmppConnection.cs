/*
 * Wraps one SMPP client link behind IProviderConnection: SendMessage queues messages only while
 * connected, and a single long-running consumer task drains the queue, pausing between sends to
 * stay under MaxSpeed. Client events are routed to the registered handlers. Send confirmations
 * record receipt-tracked messages in _sentMessages, delivery receipts look them up by user
 * reference or by an id parsed from the receipt text, and read reports are passed on as new
 * SimpleTextMessage objects. Canceled sessions make the consumer drop their queued messages. State
 * changes start the consumer on Connected and lengthen the reconnect delay after each Closed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using JamaaTech.Smpp.Net.Client;
using Talneren.Sender.Core;
using Talneren.Sender.Core.Handlers;

namespace Talneren.Sender.Smpp
{
    public class SmppConnection : IProviderConnection
    {
        private readonly SmppClient _smppClient;
        
        /// <summary>
        /// Backed by a FIFO ConcurrentQueue by default, so messages go out in the order SendMessage
        /// added them. Dispose completes it, which lets the consumer's TryTake return false.
        /// </summary>
        private readonly BlockingCollection<IMessage> _sendQueue=new BlockingCollection<IMessage>();

        /// <summary>
        /// Keys are CurrentSession values whose queued messages must be dropped; only the keys are
        /// read.
        /// </summary>
        private readonly ConcurrentDictionary<string,byte> _canceledSessions=new ConcurrentDictionary<string, byte>(2,2);

        /// <summary>
        /// Each sent message is stored under two keys, its user reference and the receipted id, so
        /// a delivery receipt can find it by either; both are removed when it arrives.
        /// </summary>
        private readonly ConcurrentDictionary<string, TextMessage> _sentMessages=new ConcurrentDictionary<string, TextMessage>(2,64); 

        private IConnectionStateChangeHandler _connectionStateChangeHandler;
        private IDeliveryHandler _deliveryHandler;
        private IReadHandler _readHandler;
        private ISendingErrorHandler _errorHandler;
        private ISuccessSentHandler _successSentHandler;

        private Task _consumerTask;

        /// <summary>
        /// -1 means no failed attempt yet. GetReconnectInterval increments it before use, so the
        /// first Closed event adds nothing to the base delay.
        /// </summary>
        private int _reconnectIteration;

        /// <summary>
        /// Measures the time since the previous send, including any wait for the next message, to
        /// decide how long to pause.
        /// </summary>
        private readonly Stopwatch _stopwatch=new Stopwatch();
        private readonly long _periodMilliseconds;

        /// <summary>
        /// Shared by all messages sent without a session, so canceling a session whose LastSession
        /// is "default" drops every such message still queued.
        /// </summary>
        private readonly ISession _defaultSession =new Session() {Id="default",LastSession = "default",CurrentSession = "default"};

        public SmppConnection(SmppConnectionProperties props)
        {
            ConnectionProperties = props;
            _smppClient=new SmppClient()
            {
                AutoReconnectDelay = 3000,
                KeepAliveInterval = 20000,
                Properties =
                {
                    SystemID = props.SystemId,
                    Password = props.Password,
                    Port = props.Port,
                    Host = props.Host,
                    SystemType = props.SystemType,
                    DefaultServiceType = "transceiver",
                    InterfaceVersion = (JamaaTech.Smpp.Net.Lib.InterfaceVersion) props.Version,
                    AddressTon = (JamaaTech.Smpp.Net.Lib.TypeOfNumber) props.Ton,
                    DefaultEncoding = (JamaaTech.Smpp.Net.Lib.DataCoding) props.Encoding,
                    AddressNpi = (JamaaTech.Smpp.Net.Lib.NumberingPlanIndicator) props.Npi
                }
            };

            // Integer milliseconds between sends: MaxSpeed 10 gives 100, 3 gives 333, and anything
            // above 1000 gives 0, so there is no pause. A MaxSpeed of zero makes this division
            // throw.
            _periodMilliseconds = 1000 / props.MaxSpeed;
          
            _smppClient.ConnectionStateChanged +=SmppClientOnConnectionStateChanged;
            _smppClient.MessageDelivered+=SmppClientOnMessageDelivered;
            _smppClient.MessageSent+=SmppClientOnMessageSent;
            _smppClient.MessageReaded+=SmppClientOnMessageReaded;
        }


        public SmppConnectionProperties ConnectionProperties { get; }

        private void SendMessageNow(IMessage message)
        {
            try
            {
                // The cast is inside the try, so an IMessage that is not a TextMessage goes to the
                // error handler as an InvalidCastException and does not end the consumer loop.
                _smppClient.SendMessage(((TextMessage) message).SmppMessage);
            }
            catch (Exception ex)
            {
                _errorHandler?.Handle(this, new SendingError(ex, message));
            }
        }


        private bool IsCanceled(IMessage message)
        {
            // Checks CurrentSession, while CancelSendingSession stores LastSession, so a message
            // is dropped when its current id equals a canceled session's last id.
            if (_canceledSessions.ContainsKey(message.Session.CurrentSession))
            {
                return true;
            }
            return false;
        }

        private void CreateConsumer()
        {
            // Skips starting when a previous consumer task is still running, so SendMessage and
            // the Connected event can both call this.
            if(_consumerTask!=null && !_consumerTask.IsCompleted) return;
           
            // LongRunning gives the loop its own thread, since TryTake can block it indefinitely.
            _consumerTask = Task.Factory.StartNew(()  =>
            {
                _stopwatch.Start();
                // The loop ends when the link leaves Connected, leaving queued messages in place until
                // a later Connected event starts a new consumer.
                while (State == ConnectionState.Connected && !_sendQueue.IsCompleted)
                {
                    IMessage message;
                    // An infinite timeout waits without limit; it returns false once the queue is
                    // completed and empty.
                    if (_sendQueue.TryTake(out message,Timeout.Infinite))
                    {
                        // A canceled message is dropped silently, with no error handler call, no
                        // pause and no stopwatch restart.
                        if (!IsCanceled(message))
                        {
                            SendMessageNow(message);

                            // Example with MaxSpeed 10: the period is 100 ms, so if 30 ms passed
                            // since the last restart, diff is 70 and the thread sleeps 70 ms. A
                            // gap of 10 ms or less is not slept, and after a long idle wait diff
                            // is negative.
                            var diff = _periodMilliseconds - _stopwatch.ElapsedMilliseconds;
                            if (diff > 10)
                            {
                                Thread.Sleep((int) diff);
                            }
                            _stopwatch.Restart();
                        }
                    }
                   
                }
                // Reset lets the next consumer start timing from zero.
                _stopwatch.Reset();
            }, TaskCreationOptions.LongRunning);
        }
        
        private void SmppClientOnMessageSent(object sender, MessageEventArgs messageEventArgs)
        {
            // The cast expects the ShortMessage to be the TextMessageWrapper that SendMessageNow
            // passed to the client.
            var message = (TextMessageWrapper) messageEventArgs.ShortMessage;
            
            // The second key only finds the message if the gateway reports its id under
            // ReceiptedMessageId when the send is confirmed. A message that asks for no receipt is
            // not stored, as nothing would remove it.
            if (message.RegisterDeliveryNotification)
            {
                _sentMessages[message.UserMessageReference] = message.Message;
                _sentMessages[message.ReceiptedMessageId] = message.Message;
            }

            // Called for every confirmed send, whether or not the message is tracked for a
            // receipt.
            _successSentHandler?.Handle(this, message.Message);
        }


        private void SmppClientOnMessageDelivered(object sender, MessageEventArgs e)
        {
            if (e.ShortMessage == null) return;
            // A receipt carrying the user reference finds the message directly. Otherwise the id
            // is parsed out of the receipt text.
            if (!string.IsNullOrEmpty(e.ShortMessage.UserMessageReference))
            {
                TextMessage message;

                // TryRemove means each message is reported as delivered at most once; a repeat
                // receipt is ignored. The message's other key is removed with it.
                if (_sentMessages.TryRemove(e.ShortMessage.UserMessageReference, out message))
                {
                    _sentMessages.TryRemove(message.SmppMessage.ReceiptedMessageId, out _);
                    message.ProviderMessageId = e.ShortMessage.UserMessageReference;
                    _deliveryHandler?.Handle(this, message);
                }
            }
            else
            {
                string id;
                var body = e.ShortMessage.ToString();
                // Receipts without an id token, or with an id not in _sentMessages, are ignored.
                if (!TryFindId(body, out id)) return;

                TextMessage message;
                if (!_sentMessages.TryRemove(id, out message)) return;
                _sentMessages.TryRemove(message.SmppMessage.UserMessageReference, out _);

                message.ProviderMessageId = id;
                _deliveryHandler?.Handle(this, message);
            }
        }

        private void SmppClientOnMessageReaded(object sender, MessageEventArgs e)
        {
            // Returns before building anything when no read handler is set or the event carries no
            // message.
            if (_readHandler == null || e.ShortMessage == null) return;

            // Read reports are not matched against _sentMessages. The handler gets a new message
            // holding only ProviderMessageId and ReadDate, and tracked entries stay in place.
            var sms = new SimpleTextMessage();
            if (!string.IsNullOrEmpty(e.ShortMessage.UserMessageReference))
            {
                sms.ProviderMessageId = e.ShortMessage.UserMessageReference;
                sms.ReadDate = e.ShortMessage.ReadDate;

                _readHandler.Handle(this, sms);
            }
            else
            {
                string id;
                var body = e.ShortMessage.ToString();
                if (!TryFindId(body, out id)) return;
                sms.ProviderMessageId = id;
                sms.ReadDate = e.ShortMessage.ReadDate;
                _readHandler.Handle(this, sms);
            }
        }


        /// <summary>
        /// Scans space-separated tokens for the first one of the form id:value. For "id:12345
        /// sub:001 dlvrd:001" it returns 12345. A token such as id:a:b splits into three parts and
        /// is skipped, and the match on "id" is case-sensitive.
        /// </summary>
        private bool TryFindId(string body, out string id)
        {
            var tokens = body.Split(' ');
            foreach (var token in tokens)
            {
                var parts = token.Split(':');

                if (parts.Length == 2)
                {
                    if (parts[0] == "id")
                    {
                        id = parts[1];
                        return true;
                    }
                }
            }

            id = null;

            return false;
        }


        private void HandleStateChange(ConnectionState state)
        {
            _connectionStateChangeHandler?.Handle(this, state);
        }

        private void SmppClientOnConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            switch (e.CurrentState)
            {
                    // Closed is reported first, then the client gets the next reconnect delay
                    // through the event args.
                    case SmppConnectionState.Closed:
                        HandleStateChange(ConnectionState.Closed);
                        e.ReconnectInteval =  GetReconnectInterval();
                        break;
                    case SmppConnectionState.Connected:
                        // The consumer starts before Connected is reported, so messages queued while
                        // the link was down are sent again.
                        CreateConsumer();
                        HandleStateChange(ConnectionState.Connected);
                        // Resets the backoff so the next drop starts again at the base delay.
                        _reconnectIteration = -1;
                        break;
                    case SmppConnectionState.Binding:
                        HandleStateChange(ConnectionState.Connecting);
                        break;
            }
        }

        private int GetReconnectInterval()
        {
            _reconnectIteration++;
            // With AutoReconnectDelay 3000 the delays run 3000, 5000, 7000 ms, growing by 2000
            // each time until a Connected event resets the count.
            return _smppClient.AutoReconnectDelay + _reconnectIteration * 2000;
        }

        public ConnectionState State
        {
            get
            {
                // Any client state other than Connected and Closed, such as binding, is reported
                // as Connecting.
                switch (_smppClient.ConnectionState)
                {
                    case SmppConnectionState.Connected:
                        return ConnectionState.Connected;
                    case SmppConnectionState.Closed:
                        return ConnectionState.Closed;
                    default:
                        return ConnectionState.Connecting;
                }
            }
        }

    


        public void SetConnectionStateChangeHandler(IConnectionStateChangeHandler handler)
        {
            _connectionStateChangeHandler = handler;
        }

        public void SetDeliveryNotificationHandler(IDeliveryHandler handler)
        {
            _deliveryHandler = handler;
        }

        public void SetReadNotificationHandler(IReadHandler handler)
        {
            _readHandler = handler;
        }

        public void SetSendingErrorHandler(ISendingErrorHandler handler)
        {
            _errorHandler = handler;
        }

        public void SetSuccessSentHandler(ISuccessSentHandler handler)
        {
            _successSentHandler = handler;
        }

        public void Open()
        {
            // Resets the backoff before the client starts connecting.
            _reconnectIteration = -1;
            _smppClient.Start();
        }


        public void SendMessage(IMessage message)
        {
            if(message==null) throw new ArgumentNullException(nameof(message));
            // Messages are never queued while the link is down. The caller gets a
            // ConnectionException and must resend later.
            if (State == ConnectionState.Connected)
            {
                if (message.Session == null)
                {
                    message.Session = _defaultSession;
                }
                else
                {
                    // Queuing a message for a session lifts any cancel on its CurrentSession, so
                    // earlier queued messages of that session are no longer dropped either.
                    _canceledSessions.TryRemove(message.Session.CurrentSession, out _);
                }
                _sendQueue.Add(message);
                CreateConsumer(); 
            }
            else
            {
                throw new ConnectionException("Sending message operation failed because the SmppClient is not connected");
            }

            

          
        }


        public void Dispose()
        {
            try
            {
                // Completing the queue ends a consumer blocked in TryTake once the queue is empty.
                // The exception a repeat Dispose would raise here is ignored.
                _sendQueue.CompleteAdding();
                
            }
            catch (Exception)
            {
                //ignore
            }

            _stopwatch.Stop();

            // Handlers are detached before the client is disposed, so its own close events no
            // longer reach this object.
            _smppClient.ConnectionStateChanged -= SmppClientOnConnectionStateChanged;
            _smppClient.MessageDelivered -= SmppClientOnMessageDelivered;
            _smppClient.MessageReaded -= SmppClientOnMessageReaded;
            _smppClient.MessageSent -= SmppClientOnMessageSent;

            // With the handlers detached, Closed is reported here by hand unless the link was
            // already closed.
            if (State != ConnectionState.Closed)
            {
                HandleStateChange(ConnectionState.Closed);
            }
            
            _smppClient.Dispose();
            _sendQueue.Dispose();
            GC.SuppressFinalize(this);
        }

        public void CancelSendingSession(ISession session)
        {
            // Marks the session's LastSession as canceled; IsCanceled shows how it is matched and
            // SendMessage shows how it is lifted.
            _canceledSessions[session.LastSession] = 1;
        }
    }
}
