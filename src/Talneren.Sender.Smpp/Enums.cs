namespace Talneren.Sender.Smpp
{

    /// <summary>
    /// Values mirror the library's enums and are cast to them directly in SmppConnection, so the
    /// numbers must stay equal to the library's.
    /// </summary>
    public enum InterfaceVersion : uint
    {
        V33 = 0x33,
        V34 = 0x34
    }

    public enum TypeOfNumber : byte
    {
        Unknown = 0x00,
        /// <summary>
        /// International
        /// </summary>
        International = 0x01,
        /// <summary>
        /// National
        /// </summary>
        National = 0x02,
        NetworkSpecific = 0x03,
        /// <summary>
        /// Subscriber number
        /// </summary>
        SubscriberNumber = 0x04,
        /// <summary>
        /// Alphanumeric
        /// </summary>
        Aphanumeric = 0x05,
        Abbreviated = 0x06
    }

    public enum NumberingPlanIndicator : byte
    {
        /// <summary>
        /// Unknown
        /// </summary>
        Unknown = 0x00,
        /// <summary>
        /// ISDN (E163/E164)
        /// </summary>
        Isdn = 0x01,
        /// <summary>
        /// Data (X.121)
        /// </summary>
        Data = 0x03,
        /// <summary>
        /// Telex (F.69)
        /// </summary>
        Telex = 0x04,
        /// <summary>
        /// Land Mobile (E.212)
        /// </summary>
        LandMobile = 0x06,
        /// <summary>
        /// National
        /// </summary>
        National = 0x08,
        /// <summary>
        /// Private
        /// </summary>
        Private = 0x09,
        /// <summary>
        /// ERMES
        /// </summary>
        Ermes = 0x0a,
        /// <summary>
        /// Internet (IP)
        /// </summary>
        Internet = 0x0e,
        /// <summary>
        /// Wap Client ID
        /// </summary>
        WapClient = 0x12
    }

    public enum DataCoding : byte
    {
        /// <summary>
        /// SMSC Default alphabet
        /// </summary>
        SmscDefault = 0x00,
        /// <summary>
        /// ASCII 7 bit alphabet
        /// </summary>
        Ascii = 0x01,
        /// <summary>
        /// Latin 1 (ISO-8859-1)
        /// </summary>
        Latin1 = 0x03,
        /// <summary>
        /// ISO/IEC-10646, UCS-2, 16-bit
        /// </summary>
        Ucs2 = 0x08
    }
}
