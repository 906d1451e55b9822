/*
 * Application-side SMS that keeps its addresses, text and receipt flag on an internal library
 * wrapper, which is what the connection submits; Ton and Npi stay here, and the wrapper copies
 * them into the submit request. Each instance gets a fresh GUID as user message reference, the key
 * under which the connection tracks it for delivery receipts, and receipt requests are on by
 * default. The connection fills ProviderMessageId on delivery and replaces a null Session with its
 * default.
 */
using System;
using JamaaTech.Smpp.Net.Client;
using JamaaTech.Smpp.Net.Lib;
using JamaaTech.Smpp.Net.Lib.Protocol;
using Talneren.Sender.Core;

namespace Talneren.Sender.Smpp
{
    public abstract class TextMessage: IMessage
    {

        /// <summary>
        /// Read when the message is submitted, so a value set after construction is sent.
        /// </summary>
        public TypeOfNumber Ton { get; set; } = TypeOfNumber.International;

        public NumberingPlanIndicator Npi { get; set; } = NumberingPlanIndicator.Isdn;

        internal TextMessageWrapper SmppMessage;

        protected TextMessage()
        {

            SmppMessage = new TextMessageWrapper(this)
            {
                RegisterDeliveryNotification = true,
                UserMessageReference = Guid.NewGuid().ToString()
            };
        }

        /// <summary>
        /// Ton and Npi are set before the wrapper exists. The order does not matter, because the
        /// wrapper reads them only at submit.
        /// </summary>
        protected TextMessage(TypeOfNumber ton, NumberingPlanIndicator npi)
        {
            Ton = ton;
            Npi = npi;
            SmppMessage = new TextMessageWrapper(this)
            {
                RegisterDeliveryNotification = true,
                UserMessageReference = Guid.NewGuid().ToString()
            };
        }

        public string DestinationAddress
        {
            get { return SmppMessage.DestinationAddress; }
            set { SmppMessage.DestinationAddress = value; }
        }

        public string SourceAddress
        {
            get { return SmppMessage.SourceAddress; }
            set { SmppMessage.SourceAddress = value; }
        }



        public string Text
        {
            get { return SmppMessage.Text; }
            set { SmppMessage.Text = value; }
        }


        public bool RegisterDeliveryNotification
        {
            get { return SmppMessage.RegisterDeliveryNotification; }
            set { SmppMessage.RegisterDeliveryNotification = value; }
        }
        
        public string ProviderMessageId { get; set; }

        public DateTime ReadDate { get; set; }

        public ISession Session { get; set; }
    }
}
