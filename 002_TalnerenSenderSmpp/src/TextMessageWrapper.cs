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

        readonly TypeOfNumber _ton;
        readonly NumberingPlanIndicator _npi;

        public TextMessageWrapper(TextMessage obj,TypeOfNumber ton, NumberingPlanIndicator npi)
        {
            _ton = ton;
            _npi = npi;
            Message = obj;
        }

        /// <summary>
        /// Sets the source address type of number and numbering plan from the message, in place of
        /// the client-wide address settings.
        /// </summary>
        protected override SubmitSm CreateSubmitSm(SmppEncodingService smppEncodingService)
        {
            var result= base.CreateSubmitSm(smppEncodingService);
            result.SourceAddress.Ton = (global::JamaaTech.Smpp.Net.Lib.TypeOfNumber) _ton;
            result.SourceAddress.Npi = (global::JamaaTech.Smpp.Net.Lib.NumberingPlanIndicator) _npi;

            return result;
        }

      
    }
}
