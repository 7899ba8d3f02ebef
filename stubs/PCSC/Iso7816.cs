// Stand-in for the PCSC.Iso7816 NuGet package (not served here): ISO 7816-4 command and response
// APDUs over a PCSC.SCardReader.
using System;
using System.Collections.Generic;

namespace PCSC.Iso7816
{
    public enum IsoCase
    {
        Case2Short = 1,
        Case3Short = 2
    }

    public enum InstructionCode : byte
    {
        EraseBinary = 0x0E,
        Verify = 0x20,
        ManageChannel = 0x70,
        ExternalAuthenticate = 0x82,
        GetChallenge = 0x84,
        GeneralAuthenticate = 0x86,
        InternalAuthenticate = 0x88,
        SelectFile = 0xA4,
        ReadBinary = 0xB0,
        ReadRecord = 0xB2,
        GetResponse = 0xC0,
        Envelope = 0xC2,
        GetData = 0xCA,
        WriteBinary = 0xD0,
        WriteRecord = 0xD2,
        UpdateBinary = 0xD6,
        PutData = 0xDA,
        UpdateRecord = 0xDC,
        AppendRecord = 0xE2
    }

    public class CommandApdu
    {
        public CommandApdu(IsoCase isoCase, SCardProtocol protocol)
        {
            Case = isoCase;
            Protocol = protocol;
        }

        public IsoCase Case { get; private set; }
        public SCardProtocol Protocol { get; private set; }
        public byte CLA { get; set; }
        public byte INS { get; set; }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        /// <summary>
        /// Expected reply length; 256 (or 0) is sent as the byte 00.
        /// </summary>
        public int Le { get; set; }
        public byte[] Data { get; set; }

        public byte[] ToArray()
        {
            var apdu = new List<byte> { CLA, INS, P1, P2 };
            if (Case == IsoCase.Case3Short)
            {
                apdu.Add((byte)Data.Length);
                apdu.AddRange(Data);
            }
            else
                apdu.Add((byte)Le);
            return apdu.ToArray();
        }
    }

    public class Response
    {
        private readonly byte[] m_data;

        public Response(byte[] reply)
        {
            if (reply.Length < 2)
                throw new ArgumentException("A response APDU has at least the two status bytes.");
            m_data = new byte[reply.Length - 2];
            Array.Copy(reply, m_data, m_data.Length);
            StatusWord = (reply[reply.Length - 2] << 8) | reply[reply.Length - 1];
        }

        public int StatusWord { get; private set; }

        public byte[] GetData()
        {
            return (byte[])m_data.Clone();
        }
    }

    /// <summary>
    /// The reader is never disconnected here and releaseContextOnDispose is ignored; the library's
    /// IsoReader is IDisposable and disconnects on Dispose.
    /// </summary>
    public class IsoReader
    {
        private readonly SCardReader m_reader;

        public IsoReader(SCardContext context, string readerName, SCardShareMode mode, SCardProtocol protocol, bool releaseContextOnDispose)
        {
            m_reader = new SCardReader(context);
            SCardError rc = m_reader.Connect(readerName, mode, protocol);
            if (rc != SCardError.Success)
                throw new PCSCException(rc);
        }

        public SCardProtocol ActiveProtocol
        {
            get { return m_reader.ActiveProtocol; }
        }

        /// <summary>
        /// Sends one APDU and returns the reply as it is; the library's IsoReader also answers a
        /// 61xx status with GET RESPONSE, which this stub does not.
        /// </summary>
        public Response Transmit(CommandApdu command)
        {
            byte[] receive = new byte[258];
            SCardError rc = m_reader.Transmit(SCardPCI.GetPci(m_reader.ActiveProtocol), command.ToArray(), ref receive);
            if (rc != SCardError.Success)
                throw new PCSCException(rc);
            return new Response(receive);
        }
    }
}
