/*
 * Empty class with only a parameterless constructor and no behaviour.
 */
namespace Talneren.SMSSender.Creatio.Service
{
    public class SendSmsService
    {
        public SendSmsService()
        {

        }
    }
}
