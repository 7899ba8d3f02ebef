using System;
using System.Security.Cryptography;
using RKSV.Light.APDU;

namespace RKSVComComplete
{
    /// <summary>
    /// The A-Trust CardOS 5.3 card, on the commands that APDUMaster holds for it.
    /// </summary>
    public class ATrust : APDUMaster
    {
        private string m_readerName;

        /// <summary>
        /// Remembers the reader for the calls that follow.
        /// </summary>
        public new bool Connect(string readerName)
        {
            m_readerName = readerName;
            return base.Connect(readerName);
        }

        public void Disconenct()
        {
            Disconnect();
        }

        /// <summary>
        /// The card certificate, DER encoded.
        /// </summary>
        public byte[] GetCertificateBytes()
        {
            return getCertificate(m_readerName).RawData;
        }

        /// <summary>
        /// The card certificate's serial number as X509Certificate2.SerialNumber gives it.
        /// </summary>
        public string readCertificateSerialHex()
        {
            return getCertificate(m_readerName).SerialNumber;
        }

        /// <summary>
        /// Verifies the PIN and signs the SHA-256 hash; gives the card's raw signature (r||s).
        /// Throws when the card refuses.
        /// </summary>
        public byte[] sign(string pin, byte[] sha256Hash)
        {
            if (!VerifyPinAT(m_readerName, pin))
                throw new CryptographicException("The card refused the PIN.");

            byte[] signature;
            if (!ExecuteCommand(m_readerName, PsoCdsApdu(sha256Hash), out signature))
                throw new CryptographicException("The card refused to sign.");

            return signature;
        }
    }
}
