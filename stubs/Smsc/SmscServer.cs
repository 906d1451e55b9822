// Stand-in for the provider's SMSC, which can't be had here: a small SMPP 3.4 server on
// 127.0.0.1 that accepts one system id and password, answers submit_sm, prints each message and
// sends a delivery receipt and a read acknowledgement when asked. It shares the PDU code of the
// SMPP client stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using JamaaTech.Smpp.Net.Lib.Protocol;

namespace Smsc
{
    public class SmscServer : IDisposable
    {
        private const uint InvalidPassword = 0x0E;
        private const uint InvalidDestinationAddress = 0x0B;

        private readonly TcpListener _listener;
        private readonly string _systemId;
        private readonly string _password;
        private readonly TextWriter _output;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private int _lastMessageId;
        private int _lastSequence;

        public SmscServer(int port, string systemId, string password, TextWriter output)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _systemId = systemId;
            _password = password;
            _output = output;
        }

        public int Port
        {
            get { return ((IPEndPoint) _listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(c => c.Close());
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            try
            {
                while (true)
                {
                    var pdu = Pdu.Read(stream);
                    // Other commands get no reply, and a submit_sm is served even before any bind.
                    // An SMPP 3.4 SMSC instead answers an unknown command with generic_nack and
                    // refuses submit_sm on an unbound session.
                    switch (pdu.CommandId)
                    {
                        case Pdu.BindTransceiver:
                            var fields = new FieldReader(pdu.Body);
                            var accepted = fields.CString() == _systemId && fields.CString() == _password;
                            pdu.Reply(accepted ? 0 : InvalidPassword, Pdu.Fields("Smsc")).WriteTo(stream);
                            if (!accepted) return;
                            break;
                        case Pdu.SubmitSm:
                            Submit(stream, pdu);
                            break;
                        case Pdu.EnquireLink:
                            pdu.Reply(0, null).WriteTo(stream);
                            break;
                        case Pdu.Unbind:
                            pdu.Reply(0, null).WriteTo(stream);
                            return;
                    }
                }
            }
            catch (Exception)
            {
                // the link was closed
            }
            finally
            {
                client.Close();
            }
        }

        private void Submit(Stream stream, Pdu pdu)
        {
            var submitSm = SubmitSm.Parse(pdu.Body);
            if (string.IsNullOrEmpty(submitSm.DestinationAddress.Address))
            {
                pdu.Reply(InvalidDestinationAddress, null).WriteTo(stream);
                return;
            }
            var id = Interlocked.Increment(ref _lastMessageId).ToString();
            var source = submitSm.SourceAddress;
            var text = submitSm.Text;
            _output.WriteLine("{0} {1}/{2}/{3} -> {4}: {5}", id, (byte) source.Ton, (byte) source.Npi, source.Address,
                submitSm.DestinationAddress.Address, text);
            pdu.Reply(0, Pdu.Fields(id)).WriteTo(stream);
            // This stub tests only bit 0 of registered_delivery, and that one bit brings both the
            // delivery receipt and the user acknowledgement. In SMPP 3.4 an SMSC passes on a user
            // acknowledgement only when the recipient sends one.
            if ((submitSm.RegisteredDelivery & 1) == 0) return;

            var submitDate = DateTime.Now.ToString("yyMMddHHmm");
            var excerpt = text.Length > 20 ? text.Substring(0, 20) : text;
            // An SMSC delivery receipt, then a user acknowledgement for the recipient reading it.
            Receipt(stream, submitSm, 0x04, "DELIVRD", id, submitDate, excerpt);
            Receipt(stream, submitSm, 0x10, "READ", id, submitDate, excerpt);
        }

        private void Receipt(Stream stream, SubmitSm submitSm, byte esmClass, string status, string id, string submitDate, string excerpt)
        {
            var text = string.Format("id:{0} sub:001 dlvrd:001 submit date:{1} done date:{2} stat:{3} err:000 text:{4}",
                id, submitDate, DateTime.Now.ToString("yyMMddHHmm"), status, excerpt);
            var deliverSm = new SubmitSm { EsmClass = esmClass, DataCoding = submitSm.DataCoding, Text = text };
            deliverSm.SourceAddress.Address = submitSm.DestinationAddress.Address;
            deliverSm.DestinationAddress.Address = submitSm.SourceAddress.Address;
            new Pdu { CommandId = Pdu.DeliverSm, Sequence = (uint) Interlocked.Increment(ref _lastSequence), Body = deliverSm.GetBody() }.WriteTo(stream);
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (var smsc = new SmscServer(int.Parse(args[0]), args[1], args[2], Console.Out))
            {
                smsc.Start();
                Console.WriteLine("SMSC listening on 127.0.0.1:{0}", smsc.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
