using JamaaTech.Smpp.Net.Client;
using JamaaTech.Smpp.Net.Lib;
using JamaaTech.Smpp.Net.Lib.Protocol;

namespace Talneren.Sender.Smpp
{
    /// <summary>
    /// Library message that keeps a reference back to the owning message, so send events can be
    /// mapped back to it.
    /// </summary>
    internal class TextMessageWrapper : global::JamaaTech.Smpp.Net.Client.TextMessage
    {
        public TextMessage Message { get; set; }

        public TextMessageWrapper(TextMessage obj)
        {
            Message = obj;
        }

        /// <summary>
        /// Sets the source address type of number and numbering plan from the message, in place of
        /// the client-wide address settings.
        /// </summary>
        protected override SubmitSm CreateSubmitSm(SmppEncodingService smppEncodingService)
        {
            var result= base.CreateSubmitSm(smppEncodingService);
            result.SourceAddress.Ton = (global::JamaaTech.Smpp.Net.Lib.TypeOfNumber) Message.Ton;
            result.SourceAddress.Npi = (global::JamaaTech.Smpp.Net.Lib.NumberingPlanIndicator) Message.Npi;

            return result;
        }

      
    }
}
