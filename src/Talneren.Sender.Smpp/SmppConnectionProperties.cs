/*
 * Settings for one SMPP link. The defaults allow 10 messages a second (a 100 ms gap), protocol
 * 3.4, ISDN numbering, international numbers and UCS-2 text, and Host, Port and SystemId identify
 * the connection in SmppConnectionFactory.
 */
namespace Talneren.Sender.Smpp
{
    public class SmppConnectionProperties
    {
        public SmppConnectionProperties()
        {
            MaxSpeed = 10;
            SystemType = "";
            Version = InterfaceVersion.V34;
            Npi = NumberingPlanIndicator.Isdn;
            Ton = TypeOfNumber.International;
            Encoding = DataCoding.Ucs2;
        }

        public string Host { get; set; }

        public string Password { get; set; }

        public int Port { get; set; }

        public string SystemId { get; set; }

        public string SystemType { get; set; }

        public uint MaxSpeed { get; set; }

        public InterfaceVersion Version { get; set; }

        public NumberingPlanIndicator Npi { get; set; }

        public TypeOfNumber  Ton { get; set; }

        public DataCoding Encoding { get; set; }
    }
}
