// Stand-in for the PCSC NuGet package (not served here): a connection to the card in one
// reader, through Debian's libpcsclite.
using System;

namespace PCSC
{
    public class SCardReader : IDisposable
    {
        private IntPtr m_card = IntPtr.Zero;

        public SCardReader(SCardContext context)
        {
            CurrentContext = context;
        }

        ~SCardReader()
        {
            Dispose();
        }

        public SCardContext CurrentContext { get; private set; }

        public SCardProtocol ActiveProtocol { get; private set; }

        public SCardError Connect(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            IntPtr card, protocol;
            SCardError rc = NativeMethods.ToError(NativeMethods.SCardConnect(CurrentContext.Handle, NativeMethods.ToAnsi(readerName),
                (IntPtr)(int)mode, (IntPtr)(int)preferredProtocol, out card, out protocol));
            if (rc == SCardError.Success)
            {
                m_card = card;
                ActiveProtocol = (SCardProtocol)(int)protocol.ToInt64();
            }
            return rc;
        }

        /// <summary>
        /// Sends the command and shrinks receiveBuffer to the bytes received.
        /// </summary>
        public SCardError Transmit(IntPtr sendPci, byte[] sendBuffer, ref byte[] receiveBuffer)
        {
            IntPtr length = (IntPtr)receiveBuffer.Length;
            SCardError rc = NativeMethods.ToError(NativeMethods.SCardTransmit(m_card, sendPci, sendBuffer, (IntPtr)sendBuffer.Length,
                IntPtr.Zero, receiveBuffer, ref length));
            if (rc == SCardError.Success)
                Array.Resize(ref receiveBuffer, (int)length.ToInt64());
            return rc;
        }

        public void Dispose()
        {
            if (m_card != IntPtr.Zero && CurrentContext.Handle != IntPtr.Zero)
                NativeMethods.SCardDisconnect(m_card, IntPtr.Zero);
            m_card = IntPtr.Zero;
        }
    }
}
