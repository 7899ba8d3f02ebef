// Stand-in for the PCSC NuGet package (not served here): a PC/SC resource manager context in
// Debian's pcscd, and the helpers that go with it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC
{
    public class SCardContext : IDisposable
    {
        private IntPtr m_handle = IntPtr.Zero;

        ~SCardContext()
        {
            Dispose();
        }

        internal IntPtr Handle
        {
            get { return m_handle; }
        }

        /// <summary>
        /// Throws when pcscd cannot be reached.
        /// </summary>
        public void Establish(SCardScope scope)
        {
            Dispose();
            SCardError rc = NativeMethods.ToError(NativeMethods.SCardEstablishContext((IntPtr)scope, IntPtr.Zero, IntPtr.Zero, out m_handle));
            if (rc != SCardError.Success)
            {
                m_handle = IntPtr.Zero;
                throw new PCSCException(rc);
            }
        }

        /// <summary>
        /// The names of the attached readers; empty when none is attached.
        /// </summary>
        public string[] GetReaders()
        {
            IntPtr length = IntPtr.Zero;
            SCardError rc = NativeMethods.ToError(NativeMethods.SCardListReaders(m_handle, null, null, ref length));
            if (rc == SCardError.NoReadersAvailable)
                return new string[0];
            if (rc != SCardError.Success)
                throw new PCSCException(rc);

            byte[] buffer = new byte[length.ToInt64()];
            rc = NativeMethods.ToError(NativeMethods.SCardListReaders(m_handle, null, buffer, ref length));
            if (rc == SCardError.NoReadersAvailable)
                return new string[0];
            if (rc != SCardError.Success)
                throw new PCSCException(rc);

            var readers = new List<string>();
            foreach (string name in Encoding.UTF8.GetString(buffer, 0, (int)length.ToInt64()).Split('\0'))
            {
                if (name.Length > 0)
                    readers.Add(name);
            }
            return readers.ToArray();
        }

        /// <summary>
        /// The reader's current state, with the ATR of the card in it.
        /// </summary>
        public SCardReaderState GetReaderStatus(string readerName)
        {
            IntPtr name = Marshal.StringToHGlobalAnsi(readerName);
            try
            {
                var states = new NativeMethods.ReaderState[1];
                states[0].szReader = name;
                states[0].rgbAtr = new byte[33];
                SCardError rc = NativeMethods.ToError(NativeMethods.SCardGetStatusChange(m_handle, IntPtr.Zero, states, (IntPtr)1));
                if (rc != SCardError.Success && rc != SCardError.Timeout)
                    throw new PCSCException(rc);

                byte[] atr = new byte[states[0].cbAtr.ToInt64()];
                Array.Copy(states[0].rgbAtr, atr, atr.Length);
                return new SCardReaderState(atr);
            }
            finally
            {
                Marshal.FreeHGlobal(name);
            }
        }

        public void Dispose()
        {
            if (m_handle != IntPtr.Zero)
            {
                NativeMethods.SCardReleaseContext(m_handle);
                m_handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Carries only the ATR, whereas the library's SCardReaderState also exposes the reader name
    /// and the current and event states.
    /// </summary>
    public class SCardReaderState
    {
        public SCardReaderState(byte[] atr)
        {
            Atr = atr;
        }

        public byte[] Atr { get; private set; }
    }

    public class PCSCException : Exception
    {
        public PCSCException(SCardError error)
            : base(SCardHelper.StringifyError(error))
        {
            SCardError = error;
        }

        public SCardError SCardError { get; private set; }
    }

    public static class SCardHelper
    {
        public static string StringifyError(SCardError error)
        {
            return Marshal.PtrToStringAnsi(NativeMethods.pcsc_stringify_error((IntPtr)unchecked((long)(uint)error)));
        }
    }

    public static class SCardPCI
    {
        private static readonly Dictionary<SCardProtocol, IntPtr> s_pcis = new Dictionary<SCardProtocol, IntPtr>();

        /// <summary>
        /// A protocol control block (SCARD_IO_REQUEST: protocol and length, two DWORDs) for the
        /// protocol; IntPtr.Zero for none.
        /// </summary>
        public static IntPtr GetPci(SCardProtocol protocol)
        {
            if (protocol != SCardProtocol.T0 && protocol != SCardProtocol.T1 && protocol != SCardProtocol.Raw)
                return IntPtr.Zero;
            lock (s_pcis)
            {
                IntPtr pci;
                if (!s_pcis.TryGetValue(protocol, out pci))
                {
                    pci = Marshal.AllocHGlobal(2 * IntPtr.Size);
                    Marshal.WriteIntPtr(pci, 0, (IntPtr)(int)protocol);
                    Marshal.WriteIntPtr(pci, IntPtr.Size, (IntPtr)(2 * IntPtr.Size));
                    s_pcis[protocol] = pci;
                }
                return pci;
            }
        }
    }
}
