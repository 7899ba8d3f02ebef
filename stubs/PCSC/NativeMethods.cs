// Stand-in for the PCSC NuGet package (not served here): the calls into Debian's libpcsclite.
// On 64-bit Linux pcsc-lite's DWORD and LONG are 64 bits wide, so they are IntPtr here.
using System;
using System.Runtime.InteropServices;

namespace PCSC
{
    internal static class NativeMethods
    {
        /// <summary>
        /// This stub is bound to pcsc-lite only, whereas the PCSC package chooses at run time
        /// between winscard.dll on Windows and pcsc-lite elsewhere.
        /// </summary>
        private const string Lib = "libpcsclite.so.1";

        [DllImport(Lib)]
        internal static extern IntPtr SCardEstablishContext(IntPtr dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport(Lib)]
        internal static extern IntPtr SCardReleaseContext(IntPtr hContext);

        [DllImport(Lib)]
        internal static extern IntPtr SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref IntPtr pcchReaders);

        [DllImport(Lib)]
        internal static extern IntPtr SCardConnect(IntPtr hContext, byte[] szReader, IntPtr dwShareMode, IntPtr dwPreferredProtocols, out IntPtr phCard, out IntPtr pdwActiveProtocol);

        [DllImport(Lib)]
        internal static extern IntPtr SCardDisconnect(IntPtr hCard, IntPtr dwDisposition);

        [DllImport(Lib)]
        internal static extern IntPtr SCardTransmit(IntPtr hCard, IntPtr pioSendPci, byte[] pbSendBuffer, IntPtr cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref IntPtr pcbRecvLength);

        [DllImport(Lib)]
        internal static extern IntPtr SCardGetStatusChange(IntPtr hContext, IntPtr dwTimeout, [In, Out] ReaderState[] rgReaderStates, IntPtr cReaders);

        [DllImport(Lib)]
        internal static extern IntPtr pcsc_stringify_error(IntPtr pcscError);

        [StructLayout(LayoutKind.Sequential)]
        internal struct ReaderState
        {
            public IntPtr szReader;
            public IntPtr pvUserData;
            public IntPtr dwCurrentState;
            public IntPtr dwEventState;
            public IntPtr cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] rgbAtr;
        }

        internal static SCardError ToError(IntPtr rc)
        {
            return (SCardError)unchecked((uint)rc.ToInt64());
        }

        internal static byte[] ToAnsi(string s)
        {
            return System.Text.Encoding.UTF8.GetBytes(s + "\0");
        }
    }
}
