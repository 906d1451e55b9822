/*
 * Concrete TextMessage with default settings, also used for read reports.
 */
using JamaaTech.Smpp.Net.Client;

namespace Talneren.Sender.Smpp
{
    public class SimpleTextMessage: TextMessage
    {
        public SimpleTextMessage():base(){}
    }
}
