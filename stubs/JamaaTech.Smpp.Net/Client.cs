// Stand-in for the JamaaTech.Smpp.Net SMPP client library, which no registry here serves: an
// SMPP 3.4 transceiver over TCP with only the members that Talneren.Sender.Smpp uses.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using JamaaTech.Smpp.Net.Lib;
using JamaaTech.Smpp.Net.Lib.Protocol;

namespace JamaaTech.Smpp.Net.Client
{
    public enum SmppConnectionState
    {
        Closed,
        Binding,
        Connected
    }

    public class ConnectionStateChangedEventArgs : EventArgs
    {
        internal ConnectionStateChangedEventArgs(SmppConnectionState currentState, int reconnectInteval)
        {
            CurrentState = currentState;
            ReconnectInteval = reconnectInteval;
        }

        public SmppConnectionState CurrentState { get; }

        /// <summary>
        /// Milliseconds to wait before the next connection attempt, after a Closed state.
        /// </summary>
        public int ReconnectInteval { get; set; }
    }

    public class MessageEventArgs : EventArgs
    {
        internal MessageEventArgs(ShortMessage shortMessage)
        {
            ShortMessage = shortMessage;
        }

        public ShortMessage ShortMessage { get; }
    }

    public abstract class ShortMessage
    {
        public string SourceAddress { get; set; }
        public string DestinationAddress { get; set; }
        public string UserMessageReference { get; set; }
        public string ReceiptedMessageId { get; set; }
        public DateTime ReadDate { get; set; }
        public bool RegisterDeliveryNotification { get; set; }
    }

    public class TextMessage : ShortMessage
    {
        public string Text { get; set; }

        public override string ToString()
        {
            return Text;
        }

        /// <summary>
        /// The whole text goes into one submit_sm here; the JamaaTech library splits text too long
        /// for one message into several concatenated parts.
        /// </summary>
        protected internal virtual SubmitSm CreateSubmitSm(SmppEncodingService smppEncodingService)
        {
            var result = new SubmitSm
            {
                DataCoding = smppEncodingService.DefaultEncoding,
                RegisteredDelivery = (byte) (RegisterDeliveryNotification ? 1 : 0)
            };
            result.SourceAddress.Address = SourceAddress;
            result.DestinationAddress.Address = DestinationAddress;
            foreach (var address in new[] { result.SourceAddress, result.DestinationAddress })
            {
                address.Ton = smppEncodingService.AddressTon;
                address.Npi = smppEncodingService.AddressNpi;
            }
            result.Text = Text;
            return result;
        }
    }

    public class SmppClientProperties
    {
        public string SystemID { get; set; }
        public string Password { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string SystemType { get; set; }

        /// <summary>
        /// Only "transceiver" is spoken here: the client always sends bind_transceiver.
        /// </summary>
        public string DefaultServiceType { get; set; }

        public InterfaceVersion InterfaceVersion { get; set; }
        public TypeOfNumber AddressTon { get; set; }
        public NumberingPlanIndicator AddressNpi { get; set; }
        public DataCoding DefaultEncoding { get; set; }
    }

    /// <summary>
    /// Connects, binds and reconnects on a background thread from Start() until Dispose(); one
    /// thread reads the PDUs from the SMSC, so events come in the order the PDUs arrive.
    /// </summary>
    public class SmppClient : IDisposable
    {
        private const int ResponseTimeout = 30000;

        private readonly object _writeLock = new object();
        private readonly ManualResetEvent _disposed = new ManualResetEvent(false);
        private readonly ConcurrentDictionary<uint, TaskCompletionSource<Pdu>> _pending = new ConcurrentDictionary<uint, TaskCompletionSource<Pdu>>();
        private TcpClient _tcpClient;
        private Stream _stream;
        private Timer _keepAliveTimer;
        private int _sequence;

        public int AutoReconnectDelay { get; set; }
        public int KeepAliveInterval { get; set; }
        public SmppClientProperties Properties { get; } = new SmppClientProperties();
        public SmppConnectionState ConnectionState { get; private set; }

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        public event EventHandler<MessageEventArgs> MessageSent;
        public event EventHandler<MessageEventArgs> MessageDelivered;
        public event EventHandler<MessageEventArgs> MessageReaded;

        public void Start()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Blocks until the SMSC answers; throws when it refuses, the link is lost or no answer
        /// comes in time.
        /// </summary>
        public void SendMessage(ShortMessage message)
        {
            var submitSm = ((TextMessage) message).CreateSubmitSm(
                new SmppEncodingService(Properties.DefaultEncoding, Properties.AddressTon, Properties.AddressNpi));
            var sequence = (uint) Interlocked.Increment(ref _sequence);
            var waiter = new TaskCompletionSource<Pdu>(message);
            _pending[sequence] = waiter;
            try
            {
                Write(new Pdu { CommandId = Pdu.SubmitSm, Sequence = sequence, Body = submitSm.GetBody() });
                if (!waiter.Task.Wait(ResponseTimeout)) throw new TimeoutException("The SMSC did not answer submit_sm in time");
            }
            catch (AggregateException ex)
            {
                throw ex.InnerException;
            }
            finally
            {
                _pending.TryRemove(sequence, out waiter);
            }
            var status = waiter.Task.Result.Status;
            // A refusal throws InvalidOperationException in this stub; the library throws
            // SmppException, which carries the command status.
            if (status != 0) throw new InvalidOperationException(string.Format("The SMSC refused submit_sm with command_status 0x{0:X8}", status));
        }

        public void Dispose()
        {
            _disposed.Set();
            try
            {
                Write(new Pdu { CommandId = Pdu.Unbind, Sequence = (uint) Interlocked.Increment(ref _sequence) });
            }
            catch (Exception)
            {
                // not connected
            }
            Close();
            ConnectionState = SmppConnectionState.Closed;
        }

        private void Run()
        {
            while (!_disposed.WaitOne(0))
            {
                try
                {
                    var tcpClient = new TcpClient();
                    lock (_writeLock)
                    {
                        if (_disposed.WaitOne(0)) return;
                        _tcpClient = tcpClient;
                    }
                    tcpClient.Connect(Properties.Host, Properties.Port);
                    lock (_writeLock)
                    {
                        _stream = tcpClient.GetStream();
                    }
                    SetState(SmppConnectionState.Binding);
                    var properties = Properties;
                    Write(new Pdu
                    {
                        CommandId = Pdu.BindTransceiver,
                        Sequence = (uint) Interlocked.Increment(ref _sequence),
                        Body = Pdu.Fields(properties.SystemID ?? "", properties.Password ?? "", properties.SystemType ?? "",
                            (byte) properties.InterfaceVersion, (byte) properties.AddressTon, (byte) properties.AddressNpi, "")
                    });
                    var response = Pdu.Read(_stream);
                    if (response.Status != 0) throw new IOException(string.Format("bind refused with command_status 0x{0:X8}", response.Status));
                    _keepAliveTimer = new Timer(KeepAlive, null, KeepAliveInterval, KeepAliveInterval);
                    SetState(SmppConnectionState.Connected);
                    while (true)
                    {
                        Handle(Pdu.Read(_stream));
                    }
                }
                catch (Exception)
                {
                    // refused, failed bind or lost link: reported as Closed below
                }
                Close();
                if (_disposed.WaitOne(0)) break;
                var args = SetState(SmppConnectionState.Closed);
                _disposed.WaitOne(args.ReconnectInteval);
            }
        }

        private void Handle(Pdu pdu)
        {
            if ((pdu.CommandId & Pdu.Response) != 0)
            {
                TaskCompletionSource<Pdu> waiter;
                if (!_pending.TryGetValue(pdu.Sequence, out waiter)) return;
                var message = waiter.Task.AsyncState as ShortMessage;
                if (message != null && pdu.Status == 0)
                {
                    message.ReceiptedMessageId = new FieldReader(pdu.Body).CString();
                    MessageSent?.Invoke(this, new MessageEventArgs(message));
                }
                waiter.TrySetResult(pdu);
            }
            else if (pdu.CommandId == Pdu.DeliverSm)
            {
                Write(pdu.Reply(0, Pdu.Fields("")));
                var deliverSm = SubmitSm.Parse(pdu.Body);
                var message = new TextMessage
                {
                    SourceAddress = deliverSm.SourceAddress.Address,
                    DestinationAddress = deliverSm.DestinationAddress.Address,
                    Text = deliverSm.Text
                };
                // esm_class bits 2-5 give the message type.
                switch (deliverSm.EsmClass & 0x3C)
                {
                    case 0x04:
                        MessageDelivered?.Invoke(this, new MessageEventArgs(message));
                        break;
                    case 0x10:
                        var at = message.Text.IndexOf("done date:", StringComparison.Ordinal) + 10;
                        DateTime readDate;
                        if (at >= 10 && message.Text.Length >= at + 10 && DateTime.TryParseExact(message.Text.Substring(at, 10), "yyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out readDate))
                        {
                            message.ReadDate = readDate;
                        }
                        MessageReaded?.Invoke(this, new MessageEventArgs(message));
                        break;
                }
            }
            else if (pdu.CommandId == Pdu.EnquireLink || pdu.CommandId == Pdu.Unbind)
            {
                Write(pdu.Reply(0, null));
                if (pdu.CommandId == Pdu.Unbind) throw new IOException("The SMSC unbound");
            }
        }

        private void KeepAlive(object state)
        {
            try
            {
                Write(new Pdu { CommandId = Pdu.EnquireLink, Sequence = (uint) Interlocked.Increment(ref _sequence) });
            }
            catch (Exception)
            {
                // the reading thread sees the lost link
            }
        }

        private void Write(Pdu pdu)
        {
            lock (_writeLock)
            {
                if (_stream == null) throw new InvalidOperationException("The SMPP client is not connected");
                pdu.WriteTo(_stream);
            }
        }

        private void Close()
        {
            lock (_writeLock)
            {
                _keepAliveTimer?.Dispose();
                _keepAliveTimer = null;
                _tcpClient?.Close();
                _tcpClient = null;
                _stream = null;
            }
            foreach (var waiter in _pending.Values)
            {
                waiter.TrySetException(new IOException("The SMPP link was lost"));
            }
        }

        private ConnectionStateChangedEventArgs SetState(SmppConnectionState state)
        {
            ConnectionState = state;
            var args = new ConnectionStateChangedEventArgs(state, AutoReconnectDelay);
            ConnectionStateChanged?.Invoke(this, args);
            return args;
        }
    }
}
