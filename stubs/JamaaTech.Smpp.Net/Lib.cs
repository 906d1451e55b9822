// Stand-in for the JamaaTech.Smpp.Net SMPP client library, which no registry here serves: enums,
// text encoding and the SMPP 3.4 PDUs, written from the callers in Talneren.Sender.Smpp.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JamaaTech.Smpp.Net.Lib
{
    public enum InterfaceVersion : uint
    {
        V33 = 0x33,
        V34 = 0x34
    }

    public enum TypeOfNumber : byte
    {
        Unknown = 0x00,
        International = 0x01,
        National = 0x02,
        NetworkSpecific = 0x03,
        SubscriberNumber = 0x04,
        Aphanumeric = 0x05,
        Abbreviated = 0x06
    }

    public enum NumberingPlanIndicator : byte
    {
        Unknown = 0x00,
        Isdn = 0x01,
        Data = 0x03,
        Telex = 0x04,
        LandMobile = 0x06,
        National = 0x08,
        Private = 0x09,
        Ermes = 0x0a,
        Internet = 0x0e,
        WapClient = 0x12
    }

    public enum DataCoding : byte
    {
        SmscDefault = 0x00,
        Ascii = 0x01,
        Latin1 = 0x03,
        Ucs2 = 0x08
    }

    /// <summary>
    /// Turns message text into the bytes of a data coding and back; carries the client's address
    /// settings and default coding for the submit_sm a message builds.
    /// </summary>
    public class SmppEncodingService
    {
        internal SmppEncodingService(DataCoding defaultEncoding, TypeOfNumber addressTon, NumberingPlanIndicator addressNpi)
        {
            DefaultEncoding = defaultEncoding;
            AddressTon = addressTon;
            AddressNpi = addressNpi;
        }

        internal DataCoding DefaultEncoding { get; }
        internal TypeOfNumber AddressTon { get; }
        internal NumberingPlanIndicator AddressNpi { get; }

        internal static Encoding GetEncoding(DataCoding coding)
        {
            switch (coding)
            {
                case DataCoding.Ucs2:
                    return Encoding.BigEndianUnicode;
                case DataCoding.Latin1:
                    return Encoding.GetEncoding(28591);
                default:
                    return Encoding.ASCII;
            }
        }
    }
}

namespace JamaaTech.Smpp.Net.Lib.Protocol
{
    public class SmppAddress
    {
        public TypeOfNumber Ton { get; set; }
        public NumberingPlanIndicator Npi { get; set; }
        internal string Address { get; set; }
    }

    /// <summary>
    /// The body of a submit_sm; a deliver_sm has the same layout, so it is read and written here too.
    /// </summary>
    public class SubmitSm
    {
        public SmppAddress SourceAddress { get; } = new SmppAddress();
        internal SmppAddress DestinationAddress { get; } = new SmppAddress();
        internal byte EsmClass { get; set; }
        internal byte RegisteredDelivery { get; set; }
        internal DataCoding DataCoding { get; set; }
        internal byte[] Message { get; set; } = new byte[0];

        internal string Text
        {
            get { return SmppEncodingService.GetEncoding(DataCoding).GetString(Message); }
            set { Message = SmppEncodingService.GetEncoding(DataCoding).GetBytes(value ?? ""); }
        }

        internal byte[] GetBody()
        {
            // service_type, source, destination, esm_class, protocol_id, priority_flag,
            // schedule_delivery_time, validity_period, registered_delivery,
            // replace_if_present_flag, data_coding, sm_default_msg_id, sm_length, short_message.
            return Pdu.Fields("", (byte) SourceAddress.Ton, (byte) SourceAddress.Npi, SourceAddress.Address ?? "",
                (byte) DestinationAddress.Ton, (byte) DestinationAddress.Npi, DestinationAddress.Address ?? "",
                EsmClass, (byte) 0, (byte) 0, "", "", RegisteredDelivery, (byte) 0, (byte) DataCoding, (byte) 0,
                (byte) Message.Length, Message);
        }

        internal static SubmitSm Parse(byte[] body)
        {
            var reader = new FieldReader(body);
            reader.CString();
            var result = new SubmitSm();
            foreach (var address in new[] { result.SourceAddress, result.DestinationAddress })
            {
                address.Ton = (TypeOfNumber) reader.Byte();
                address.Npi = (NumberingPlanIndicator) reader.Byte();
                address.Address = reader.CString();
            }
            result.EsmClass = reader.Byte();
            reader.Byte();
            reader.Byte();
            reader.CString();
            reader.CString();
            result.RegisteredDelivery = reader.Byte();
            reader.Byte();
            result.DataCoding = (DataCoding) reader.Byte();
            reader.Byte();
            result.Message = reader.Bytes(reader.Byte());
            return result;
        }
    }

    /// <summary>
    /// One SMPP PDU: a 16-byte big-endian header (length, command id, status, sequence) and a body.
    /// </summary>
    internal class Pdu
    {
        internal const uint BindTransceiver = 0x09;
        internal const uint SubmitSm = 0x04;
        internal const uint DeliverSm = 0x05;
        internal const uint Unbind = 0x06;
        internal const uint EnquireLink = 0x15;
        internal const uint Response = 0x80000000;

        internal uint CommandId { get; set; }
        internal uint Status { get; set; }
        internal uint Sequence { get; set; }
        internal byte[] Body { get; set; } = new byte[0];

        internal static Pdu Read(Stream stream)
        {
            var header = new FieldReader(ReadExactly(stream, 16));
            var length = header.UInt();
            return new Pdu
            {
                CommandId = header.UInt(),
                Status = header.UInt(),
                Sequence = header.UInt(),
                Body = ReadExactly(stream, (int) length - 16)
            };
        }

        internal void WriteTo(Stream stream)
        {
            var data = Fields((uint) (16 + Body.Length), CommandId, Status, Sequence, Body);
            stream.Write(data, 0, data.Length);
        }

        internal Pdu Reply(uint status, byte[] body)
        {
            return new Pdu { CommandId = CommandId | Response, Status = status, Sequence = Sequence, Body = body ?? new byte[0] };
        }

        /// <summary>
        /// Writes strings as NUL-terminated ASCII, bytes and byte arrays as they are, and uints in
        /// four big-endian bytes.
        /// </summary>
        internal static byte[] Fields(params object[] fields)
        {
            var result = new List<byte>();
            foreach (var field in fields)
            {
                if (field is string text)
                {
                    result.AddRange(Encoding.ASCII.GetBytes(text));
                    result.Add(0);
                }
                else if (field is uint number)
                {
                    result.AddRange(new[] { (byte) (number >> 24), (byte) (number >> 16), (byte) (number >> 8), (byte) number });
                }
                else if (field is byte value)
                {
                    result.Add(value);
                }
                else
                {
                    result.AddRange((byte[]) field);
                }
            }
            return result.ToArray();
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var offset = 0; offset < count;)
            {
                var read = stream.Read(buffer, offset, count - offset);
                if (read == 0) throw new EndOfStreamException("The SMPP link was closed");
                offset += read;
            }
            return buffer;
        }
    }

    internal class FieldReader
    {
        private readonly byte[] _data;
        private int _position;

        internal FieldReader(byte[] data)
        {
            _data = data;
        }

        internal byte Byte()
        {
            return _data[_position++];
        }

        internal uint UInt()
        {
            return (uint) (Byte() << 24 | Byte() << 16 | Byte() << 8 | Byte());
        }

        internal byte[] Bytes(int count)
        {
            var result = new byte[count];
            System.Array.Copy(_data, _position, result, 0, count);
            _position += count;
            return result;
        }

        internal string CString()
        {
            var end = System.Array.IndexOf(_data, (byte) 0, _position);
            var result = Encoding.ASCII.GetString(_data, _position, end - _position);
            _position = end + 1;
            return result;
        }
    }
}
