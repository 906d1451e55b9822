/*
 * Library text message that keeps a link back to its TextMessage, so connection events can recover
 * it, and sets the source address TON and NPI from that message on each submit request.
 */
using JamaaTech.Smpp.Net.Client;
using JamaaTech.Smpp.Net.Lib;
using JamaaTech.Smpp.Net.Lib.Protocol;

namespace Talneren.Sender.Smpp
{
    internal class TextMessageWrapper : JamaaTech.Smpp.Net.Client.TextMessage
    {
        public TextMessage Message { get; set; }

        public TextMessageWrapper(TextMessage message)
        {
            Message = message;
        }

        protected override SubmitSm CreateSubmitSm(SmppEncodingService smppEncodingService)
        {
            var result= base.CreateSubmitSm(smppEncodingService);
            result.SourceAddress.Ton = (JamaaTech.Smpp.Net.Lib.TypeOfNumber) Message.Ton;
            result.SourceAddress.Npi = (JamaaTech.Smpp.Net.Lib.NumberingPlanIndicator) Message.Npi;

            return result;
        }

      
    }
}
