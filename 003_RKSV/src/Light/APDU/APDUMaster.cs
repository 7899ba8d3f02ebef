using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using PCSC;
using PCSC.Iso7816;
using RKSV.Common.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace RKSV.Light.APDU
{
    public class APDUMaster
    {
        private SCardReader m_Reader = null;
        private IntPtr m_Pci = IntPtr.Zero;
        private LogLevel m_logLevel;
        private string m_logTarget = @"C:\TEMP\lorvaren_rksv_apdu.log";
        public APDUMaster()
        {

        }
        public void Log(string logData, LogLevel level)
        {
            try
            {
            }
            catch (Exception ex)
            {
                // A logging failure is shown to the user in a dialog.
                MessageBox.Show("Exception occured during logging: " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns a string containing all available instruction codes
        /// </summary>
        public string[] GetInstructions()
        {
            // Each entry has the form "<hex code> - <enum name>" and uses the pcsc-sharp
            // InstructionCode values.
            string[] retVal = new string[]
            {
                Extensions.ToHexString((byte)InstructionCode.AppendRecord) + " - " + InstructionCode.AppendRecord,
                Extensions.ToHexString((byte)InstructionCode.Envelope) + " - " + InstructionCode.Envelope,
                Extensions.ToHexString((byte)InstructionCode.EraseBinary) + " - " + InstructionCode.EraseBinary,
                Extensions.ToHexString((byte)InstructionCode.ExternalAuthenticate) + " - " + InstructionCode.ExternalAuthenticate,
                Extensions.ToHexString((byte)InstructionCode.GetChallenge) + " - " + InstructionCode.GetChallenge,
                Extensions.ToHexString((byte)InstructionCode.GetData) + " - " + InstructionCode.GetData,
                Extensions.ToHexString((byte)InstructionCode.GetResponse) + " - " + InstructionCode.GetResponse,
                Extensions.ToHexString((byte)InstructionCode.GeneralAuthenticate) + " - " + InstructionCode.GeneralAuthenticate,
                Extensions.ToHexString((byte)InstructionCode.InternalAuthenticate) + " - " + InstructionCode.InternalAuthenticate,
                Extensions.ToHexString((byte)InstructionCode.ManageChannel) + " - " + InstructionCode.ManageChannel,
                Extensions.ToHexString((byte)InstructionCode.PutData) + " - " + InstructionCode.PutData,
                Extensions.ToHexString((byte)InstructionCode.ReadBinary) + " - " + InstructionCode.ReadBinary,
                Extensions.ToHexString((byte)InstructionCode.ReadRecord) + " - " + InstructionCode.ReadRecord,
                Extensions.ToHexString((byte)InstructionCode.SelectFile) + " - " + InstructionCode.SelectFile,
                Extensions.ToHexString((byte)InstructionCode.UpdateBinary) + " - " + InstructionCode.UpdateBinary,
                Extensions.ToHexString((byte)InstructionCode.UpdateRecord) + " - " + InstructionCode.UpdateRecord,
                Extensions.ToHexString((byte)InstructionCode.Verify) + " - " + InstructionCode.Verify,
                Extensions.ToHexString((byte)InstructionCode.WriteBinary) + " - " + InstructionCode.WriteBinary,
                Extensions.ToHexString((byte)InstructionCode.WriteRecord) + " - " + InstructionCode.WriteRecord,
            };

            return retVal;
        }

        /// <summary>
        /// Gets all available readers
        /// </summary>
        /// <returns>string array containing reader names</returns>
        public bool GetReaders(out string[] readers)
        {
            try
            {
                // The context is disposed on leaving the block. Only the name list is kept.
                using (var ctx = new SCardContext())
                {
                    ctx.Establish(SCardScope.System);
                    readers = ctx.GetReaders();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // On any PC/SC error, including when no readers are present, the caller gets an
                // empty array and false rather than null.
                readers = new string[] { };
                return false;
            }
        }

        /// <summary>
        /// Connect to the card
        /// </summary>
        /// <param name="readernName">The name of the reader to be used</param>
        /// <returns>true or false</returns>
        public bool Connect(string readernName)
        {
            try
            {
                SCardContext hContext = new SCardContext();
                hContext.Establish(SCardScope.System);
                string[] readers = hContext.GetReaders();
                for (int i = 0; i < readers.Length; i++)
                {
                    // The match is a case-insensitive substring test, and the first listed reader
                    // that contains the name wins. An empty name therefore matches the first
                    // reader.
                    if (readers[i].ToUpper().Contains(readernName.ToUpper()))
                    {
                        // m_Reader and m_Pci are replaced on every successful call. All later
                        // Transmit calls use the protocol chosen here.
                        m_Reader = new SCardReader(hContext);
                        m_Reader.Connect(readers[i], SCardShareMode.Shared, SCardProtocol.Any);
                        m_Pci = SCardPCI.GetPci(m_Reader.ActiveProtocol);
                        return true;
                    }
                }
                // No reader matched. m_Reader and m_Pci keep the values from any earlier
                // connection.
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Always reports success without releasing the reader. ExecuteCommand relies on this in
        /// its finally block, so the connection made by Connect stays usable.
        /// </summary>
        public bool Disconnect()
        {
            return true;
        }
        public bool TransmitAPDU(byte CLA, byte INS, byte P1, byte P2, Byte[] data, out byte[] response, out string retVal)
        {
            byte[] apdu;
            // With no data this is a 4-byte case-1 APDU. Otherwise Lc is a single byte, so data
            // must be at most 255 bytes.
            if (data == null)
            {
                apdu = new byte[4];
                apdu[0] = CLA;
                apdu[1] = INS;
                apdu[2] = P1;
                apdu[3] = P2;
            }
            else
            {
                apdu = new byte[5 + data.Length];
                apdu[0] = CLA;
                apdu[1] = INS;
                apdu[2] = P1;
                apdu[3] = P2;
                // The cast keeps only the low byte of the length, which is why data longer than
                // 255 bytes cannot be expressed in this short form.
                apdu[4] = (byte)data.Length;
                Buffer.BlockCopy(data, 0, apdu, 5, data.Length);
            }
            if (TransmitApduBytes(apdu, out response, out retVal))
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// das sheet wird signiert, dazu muss der PIN des ATrust 0-terminiert sein 
        /// und die Karte muss erst selected werden
        /// </summary>
        /// <param name="message"></param>
        /// <param name="signature"></param>
        /// <param name="pin">Card PIN</param>
        /// <returns></returns>
        public bool Sign(Byte[] message, out Byte[] signature, string pin)
        {
            // The 37-byte signing command is a 5-byte header plus the 32-byte SHA-256 hash.
            byte[] signapdu = new byte[37];
            signature = null;

            // Trailing 0 needed to make the PIN a 0-terminated string
            byte[] verifyAPDU = ("0020008108" + pin.ToPIN() + "0000").ToByteArray();
            byte[] mseAPDU = "002241b606840188800144".ToByteArray();   // "002241{TLV}", TLV for signature computation

            // The header bytes are 00 2A 90 81 20. The last byte is Lc = 32, the hash length, so
            // the hash must go at index 5.
            signapdu[0] = 0;
            signapdu[1] = 0x2A;  // 'PSO: Compute Digital Signature'
            signapdu[2] = 0x90;
            signapdu[3] = 0x81;
            signapdu[4] = 0x20;  // len of sha256 hash

            //
            // create SHA256 hash adn store in signapdu
            //
            SHA256Managed crypt = new System.Security.Cryptography.SHA256Managed();
            byte[] hash = crypt.ComputeHash(message);
            Buffer.BlockCopy(hash, 0, signapdu, 5, 32);


            //
            // and the apdu command themselves
            //
            byte[] apdu = "00A4040007A0000001184543".ToByteArray();
            byte[] response;
            string retVal;

            // The steps must run in this order: select, security environment, PIN verify, hash
            // transfer, then the final signature command. The card only signs after the PIN is
            // accepted in the same session, and any failure stops the chain.
            if (!TransmitApduBytes(apdu, out response, out retVal))
            {
                return false;
            }

            if (!TransmitApduBytes(mseAPDU, out response, out retVal))
            {
                return false;
            }

            if (!TransmitApduBytes(verifyAPDU, out response, out retVal))
            {
                return false;
            }

            if (!TransmitApduBytes(signapdu, out response, out retVal))
            {
                return false;
            }

            // The signature is the payload of this last command, with its status word already
            // stripped by TransmitApduBytes.
            if (!TransmitApduBytes("002A9E9A00".ToByteArray(), out response, out retVal))
            {
                return false;
            }

            signature = response;

            return true;
        }

        /// <summary>
        /// Attention! PIN needs to be terminated by 2 x 0x00 for AT3 Cards by ByteArray function
        /// </summary>
        /// <param name="pin">Card PIN to use for verification</param>
        /// <param name="certificate">Out buffer for reading the public key from the card</param>
        /// <returns>Returntrue if key has been read, false if not happened</returns>
        public bool GetCertificate(string pin, out byte[] certificate)
        {
            // m_Pci stays zero until Connect succeeds, so this is the check that a card connection
            // exists.
            if (m_Pci == IntPtr.Zero)
            {
                certificate = null;
                return false;
            }
            byte[] response;
            string retVal;

            // The PIN is extended with "0000" after ToPIN, matching the zero-terminated PIN form
            // used by the other verify commands of this card family.
            string sPIN = pin.ToPIN() + "0000";

            // The four setup commands must run in this order: select the application, set the
            // security environment, verify the PIN, then select the certificate file. Their
            // results are not checked, so a failure only shows up in the read loop.
            TransmitApduBytes("00A4040007A0000001184543".ToByteArray(), out response, out retVal);
            TransmitApduBytes("002241b606840188800144".ToByteArray(), out response, out retVal);
            TransmitApduBytes(("0020008108" + sPIN).ToByteArray(), out response, out retVal);
            TransmitApduBytes("00A4000002c002".ToByteArray(), out response, out retVal);

            // read certificate
            int offset = 0;
            byte[] apdu = new byte[5];
            apdu[0] = 0x00;
            apdu[1] = 0xB0; // Read Binary
            apdu[4] = 0xFF;                    // Length to read
            byte[] receiveBuffer = new byte[512];
            byte[] certData = new byte[512];

            do
            {
                // P1 takes the top 7 bits of the offset, and the masked top bit keeps the
                // file-offset form of READ BINARY. For example, offset 300 (0x012C) gives P1 0x01
                // and P2 0x2C.
                apdu[2] = (byte)(0x7F & offset >> 8);       // Offset High Byte (7 bits)
                apdu[3] = (byte)(0xff & offset);             // Offset Low Byte 

                // The ref overload of the pcsc-sharp Transmit shrinks receiveBuffer to the bytes
                // actually received. Because of this, Length - 2 is the payload size and the last
                // two bytes are the status word.
                var response_ = m_Reader.Transmit(m_Pci, apdu, ref receiveBuffer);
                if (response_ != SCardError.Success)
                {
                    certificate = null;
                    return false;
                }
                string statusword = Extensions.ToHexString(receiveBuffer.Skip(receiveBuffer.Length - 2).ToArray());

                // The buffer grows by the payload size on every round, so the copy at the running
                // offset always fits inside certData.
                Array.Resize(ref certData, certData.Length + receiveBuffer.Length - 2);
                Buffer.BlockCopy(receiveBuffer, 0, certData, offset, receiveBuffer.Length - 2);


                // Any status other than 9000 ends the read. Only the first `offset` bytes,
                // gathered by earlier successful reads, are parsed as the certificate, and the
                // payload of this final reply is dropped.
                if (statusword != "9000")
                {
                    X509Certificate2 x509 = new X509Certificate2(certData.Take(offset).ToArray());
                    certificate = x509.Export(X509ContentType.Cert);
                    // Do not dispose the reader yet
                    return true;
                }
                // The offset advances by the number of bytes the card actually returned, not by
                // the requested 0xFF, so short replies do not leave gaps.
                offset += (receiveBuffer.Length - 2);

            } while (true);
        }

        // input: APDU as byte array
        public bool TransmitApduBytes(byte[] apdu, out byte[] response)
        {
            // Unlike the three-argument overload, this one returns the raw reply, status word
            // included, and treats any status word as success. Only a PC/SC transport error
            // returns false.
            byte[] receiveBuffer = new byte[512];
            var response_ = m_Reader.Transmit(m_Pci, apdu, ref receiveBuffer);
            if (response_ != SCardError.Success)
            {
                response = null;
                return false;
            }
            else
            {
                response = receiveBuffer;
                return true;
            }
        }


        // input: APDU as byte array
        public bool TransmitApduBytes(byte[] apdu, out byte[] response, out string retVal)
        {
            // Without a prior successful Connect there is no protocol control block, so the send
            // is refused with a readable reason.
            if (m_Pci == IntPtr.Zero)
            {
                response = null;
                retVal = "reader not initialized";
                return false;
            }
            byte[] receiveBuffer = new byte[512];
            var response_ = m_Reader.Transmit(m_Pci, apdu, ref receiveBuffer);
            if (response_ != SCardError.Success)
            {
                retVal = SCardHelper.StringifyError(response_);
                response = null;
                return false;
            }

            // Relies on Transmit having resized receiveBuffer to the received length. The last two
            // bytes are SW1 SW2, and "9000" means success.
            int receiveSize = receiveBuffer.Length;

            retVal = Extensions.ToHexString(receiveBuffer.Skip(receiveSize - 2).Take(2).ToArray());
            if (retVal.Equals("9000"))
            {
                // On success the status word is stripped, so callers get only the payload. On any
                // other status the full reply, status word included, is returned with false.
                response = receiveBuffer.Take(receiveSize - 2).ToArray();
                return true;
            }
            else
            {
                response = receiveBuffer.Take(receiveSize).ToArray();
                return false;
            }
        }

        private void Log(string log)
        {
        }

        public bool VerifySignature(byte[] data, byte[] signature, String certfile, bool isFile = false)
        {
            AsymmetricKeyParameter PublicKey;

            Org.BouncyCastle.X509.X509CertificateParser p = new Org.BouncyCastle.X509.X509CertificateParser();
            byte[] certData;

            // With isFile true, certfile is a path to DER certificate bytes. Otherwise it is the
            // certificate itself as Base64.
            if (isFile)
                certData = File.ReadAllBytes(certfile);
            else
                certData = Convert.FromBase64String(certfile);

            var cert = p.ReadCertificate(certData);
            PublicKey = cert.GetPublicKey();

            ISigner sig = null;



            sig = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withECDSA");

            // false puts the signer into verification mode. The data is hashed with SHA-256 here,
            // so the original message is passed, not a precomputed hash.
            sig.Init(false, PublicKey);
            sig.BlockUpdate(data, 0, data.Length);

            // The card returns the signature as raw r||s of equal halves. A 64-byte signature
            // gives 32 bytes of r and 32 bytes of s. Sign 1 makes both positive even when the top
            // bit is set.
            Org.BouncyCastle.Math.BigInteger r = new Org.BouncyCastle.Math.BigInteger(1, signature.Take(signature.Length / 2).ToArray());
            Org.BouncyCastle.Math.BigInteger s = new Org.BouncyCastle.Math.BigInteger(1, signature.Skip(signature.Length / 2).ToArray());

            // The BouncyCastle ECDSA verifier expects a DER SEQUENCE { r, s }, so the raw pair is
            // re-encoded before verification. Swapping r and s would make every check fail.
            Asn1EncodableVector v = new Asn1EncodableVector();
            // order is important!
            v.Add(new DerInteger(r));
            v.Add(new DerInteger(s));

            // combine the above into a sequence...
            signature = new DerSequence(v).GetDerEncoded();

            bool result = sig.VerifySignature(signature);
            return result;
        }

        public byte[] GetCertAT53(string readerName)
        {
            try
            {
                RKSVComComplete.ATrust hsm = new RKSVComComplete.ATrust();
                hsm.Connect(readerName);
                byte[] certificate = hsm.GetCertificateBytes();
                return certificate;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public byte[] GetCertChainApduPart1(string readerName)
        {
            try
            {
                // Fixed slots are laid out at 255 + 256*k (255, 511, ... 2047). Each reply is
                // copied in whole, including its status word, so a reply longer than the gap
                // overwrites the start of the next slot.
                byte[] certificate = new byte[4096];

                /* Select the "EF.(E)PP-CDS.C.CH" application using APDU command */
                ExecuteCommand(readerName, "00A40804041160630100".ToByteArray(), out byte[] response);

                /* Read the first ReadBinary at offset 0 with full length from EF.Objektverzeichnis */
                ExecuteCommand(readerName, "00B0000000".ToByteArray(), out byte[] response1);

                ExecuteCommand(readerName, "00B000FF00".ToByteArray(), out byte[] response2);
                ExecuteCommand(readerName, "00B001FF00".ToByteArray(), out byte[] response3);
                ExecuteCommand(readerName, "00B002FF00".ToByteArray(), out byte[] response4);
                ExecuteCommand(readerName, "00B003FF00".ToByteArray(), out byte[] response5);
                ExecuteCommand(readerName, "00B004FF00".ToByteArray(), out byte[] response6);
                ExecuteCommand(readerName, "00B005FF00".ToByteArray(), out byte[] response7);
                ExecuteCommand(readerName, "00B006FF00".ToByteArray(), out byte[] response8);
                ExecuteCommand(readerName, "00B007FF00".ToByteArray(), out byte[] response9);

                Buffer.BlockCopy(response1, 0, certificate, 0, response1.Length);
                Buffer.BlockCopy(response2, 0, certificate, 255, response2.Length);
                Buffer.BlockCopy(response3, 0, certificate, 511, response3.Length);
                Buffer.BlockCopy(response4, 0, certificate, 767, response4.Length);
                Buffer.BlockCopy(response5, 0, certificate, 1023, response5.Length);
                Buffer.BlockCopy(response6, 0, certificate, 1279, response6.Length);
                Buffer.BlockCopy(response7, 0, certificate, 1535, response7.Length);
                Buffer.BlockCopy(response8, 0, certificate, 1791, response8.Length);
                Buffer.BlockCopy(response9, 0, certificate, 2047, response9.Length);

                // Trailing zero padding in the 4096-byte buffer follows the DER certificate.
                // RawData returns only the certificate's own encoding.
                X509Certificate2 certificate2 = new X509Certificate2(certificate);
                byte[] ownerPublicKey = certificate2.RawData;

                return ownerPublicKey;
            }
            catch (Exception ex)
            {
                string errors = ex.Message;
                return null;
            }
        }

        public byte[] GetCertChainApduPart2(string readerName)
        {
            try
            {
                byte[] certificate = new byte[4096];

                /* Select the "EF.(E)PP-CDS.C.CH" application using APDU command */
                ExecuteCommand(readerName, "00A40804041160630200".ToByteArray(), out byte[] response);

                /* Read the first ReadBinary at offset 0 with full length from EF.Objektverzeichnis */
                ExecuteCommand(readerName, "00B0000000".ToByteArray(), out byte[] response1);

                ExecuteCommand(readerName, "00B000FF00".ToByteArray(), out byte[] response2);
                ExecuteCommand(readerName, "00B001FF00".ToByteArray(), out byte[] response3);
                ExecuteCommand(readerName, "00B002FF00".ToByteArray(), out byte[] response4);
                ExecuteCommand(readerName, "00B003FF00".ToByteArray(), out byte[] response5);
                ExecuteCommand(readerName, "00B004FF00".ToByteArray(), out byte[] response6);
                ExecuteCommand(readerName, "00B005FF00".ToByteArray(), out byte[] response7);
                ExecuteCommand(readerName, "00B006FF00".ToByteArray(), out byte[] response8);
                ExecuteCommand(readerName, "00B007FF00".ToByteArray(), out byte[] response9);

                Buffer.BlockCopy(response1, 0, certificate, 0, response1.Length);
                Buffer.BlockCopy(response2, 0, certificate, 255, response2.Length);
                Buffer.BlockCopy(response3, 0, certificate, 511, response3.Length);
                Buffer.BlockCopy(response4, 0, certificate, 767, response4.Length);
                Buffer.BlockCopy(response5, 0, certificate, 1023, response5.Length);
                Buffer.BlockCopy(response6, 0, certificate, 1279, response6.Length);
                Buffer.BlockCopy(response7, 0, certificate, 1535, response7.Length);
                Buffer.BlockCopy(response8, 0, certificate, 1791, response8.Length);
                Buffer.BlockCopy(response9, 0, certificate, 2047, response9.Length);

                X509Certificate2 certificate2 = new X509Certificate2(certificate);
                byte[] ownerPublicKey = certificate2.RawData;

                return ownerPublicKey;
            }
            catch (Exception ex)
            {
                string errors = ex.Message;
                return null;
            }
        }

        public byte[] GetCert(string readerName)
        {
            try
            {
                byte[] certificate = new byte[4096];

                /* Select the "EF.C.AUTWEB1.R2048" file using APDU command */
                ExecuteCommand(readerName, "00a40804041160c001".ToByteArray(), out byte[] response);

                /* Read the first ReadBinary at offset 0 with full length from EF.Objektverzeichnis */
                ExecuteCommand(readerName, "00B0000000".ToByteArray(), out byte[] response1);

                ExecuteCommand(readerName, "00B000FF00".ToByteArray(), out byte[] response2);
                ExecuteCommand(readerName, "00B001FF00".ToByteArray(), out byte[] response3);
                ExecuteCommand(readerName, "00B002FF00".ToByteArray(), out byte[] response4);
                ExecuteCommand(readerName, "00B003FF00".ToByteArray(), out byte[] response5);
                ExecuteCommand(readerName, "00B004FF00".ToByteArray(), out byte[] response6);
                ExecuteCommand(readerName, "00B005FF00".ToByteArray(), out byte[] response7);
                ExecuteCommand(readerName, "00B006FF00".ToByteArray(), out byte[] response8);
                ExecuteCommand(readerName, "00B007FF00".ToByteArray(), out byte[] response9);

                Buffer.BlockCopy(response1, 0, certificate, 0, response1.Length);
                Buffer.BlockCopy(response2, 0, certificate, 255, response2.Length);
                Buffer.BlockCopy(response3, 0, certificate, 511, response3.Length);
                Buffer.BlockCopy(response4, 0, certificate, 767, response4.Length);
                Buffer.BlockCopy(response5, 0, certificate, 1023, response5.Length);
                Buffer.BlockCopy(response6, 0, certificate, 1279, response6.Length);
                Buffer.BlockCopy(response7, 0, certificate, 1535, response7.Length);
                Buffer.BlockCopy(response8, 0, certificate, 1791, response8.Length);
                Buffer.BlockCopy(response9, 0, certificate, 2047, response9.Length);

                X509Certificate2 certificate2 = new X509Certificate2(certificate);
                byte[] ownerPublicKey = certificate2.RawData;

                return ownerPublicKey;
            }
            catch (Exception ex)
            {
                this.Log(ex.ToString(), LogLevel.Exceptions);
                return null;
            }
        }

        /// <summary>
        /// Zertifikat aus Signaturkarte auslesen (kann nicht gelesen werden, weil für das zu lesende File nur INTERNAL_AUTHORIZATION Permissions drauf sind)
        /// </summary>
        /// <param name="readername"></param>
        /// <returns></returns>
        public byte[] GetCertNeu(string readername)
        {
            try
            {
                ExecuteCommand(readername, "00a40804041160c001".ToByteArray(), out byte[] response);

                var data = new List<byte>();

                // Each round puts the page number into P1, so page n reads starting at offset
                // n*256. The loop ends when a reply carries 4 bytes or fewer.
                byte page = 0;
                bool loop = true;
                do
                {
                    var cmdRead = "00b00000000100".ToByteArray();
                    cmdRead[2] = page;
                    byte[] respRead;

                    ExecuteCommand(readername, cmdRead, out respRead);

                    if (respRead.Length > 4)
                    {
                        // The whole reply is appended, status word included, so the result is not
                        // a bare certificate.
                        data.AddRange(respRead);
                        loop = true;
                        page++;
                    }
                    else
                        loop = false;
                }
                while (loop);

                return data.ToArray();
            }
            catch (Exception ex)
            {

                return null;
            }
        }

        /// <summary>
        /// Gets the certificate chain or "Zertifizierungsstellenkette" and validates the chain
        /// </summary>
        /// <param name="certificate">The certificate from GetCertificateChain</param>
        /// <param name="chainBase64">The full chain below in Base64 encoded string </param>
        /// <param name="isFile">Not used</param>
        /// <returns>true if the chain is valid, else false</returns>
        public static bool GetCertificateChain(string certificate, out string chainBase64, bool isFile = true)
        {
            if (certificate == null)
            {
                chainBase64 = null;
                return false;
            }


            byte[] certData = Convert.FromBase64String(certificate);
            X509Certificate2 x509 = new X509Certificate2(certData);


            X509Chain chain = new X509Chain();
            // Revocation is checked only against cached data, and the URL retrieval timeout is 1
            // second, so chain building does not stall on network access.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 1);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            // chain.Build returns false for an untrusted or invalid chain, but ChainElements is
            // still filled with whatever path was found.
            bool valid = chain.Build(x509);


            // Builds a JSON fragment. For two elements the result is
            // "Zertifizierungsstellen":["A","B"] with each entry on its own line, where A and B
            // are the Base64 DER certificates.
            string zertstellenkette = "\"Zertifizierungsstellen\":[";
            foreach (X509ChainElement element in chain.ChainElements)
            {
                zertstellenkette += "\"" + Convert.ToBase64String(element.Certificate.GetRawCertData()) + "\",\r\n";
            }

            // Removes the trailing ",\r\n" from the last entry, so the list ends without a
            // separator.
            zertstellenkette = zertstellenkette.Substring(0, zertstellenkette.Length - 3);
            zertstellenkette += "\r\n";
            zertstellenkette += "]";

            chainBase64 = zertstellenkette;

            if (valid)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Determines if the connected crypto device is a AT or GT type signing device.
        /// The method determines the cardtype by ATR analysis.
        /// If nothing is detected, Unknown is returned
        /// </summary>
        /// <param name="readerName"></param>
        /// <returns></returns>
        public CardOSVersion GetCardType(string readerName)
        {
            try
            {
                // Connect
                this.Connect(readerName);

                // Get and parse the AnswerToReset from the device the returned ATR string is a hex string
                SCardReaderState cardstate = this.m_Reader.CurrentContext.GetReaderStatus(readerName);
                byte[] atr = cardstate.Atr;
                // The ATR is compared in uppercase hex by prefix, so longer ATRs from the same
                // card family still match.
                string atr_str = atr.ToHexString().ToUpper();

                this.Disconnect();
                // check if ATR is known and return card type
                // depending on ATR string we have either an AT card or a GT card

                if (atr_str.StartsWith("3BDF18008131FE58803190") || atr_str.StartsWith("3BDF18008131FE588031B05202046405C903AC73B7B1D422"))
                    return CardOSVersion.AT_OS_5_3;
                else if (atr_str.StartsWith("3BBF11008131FE45455041") || atr_str.StartsWith("3BBF11008131FE454D4341"))
                    return CardOSVersion.AT_OS_4_0;
                else if (atr_str.StartsWith("3BD218008131FE58C90114"))
                    return CardOSVersion.GT_OS_5_0;
                else if (atr_str.StartsWith("3BD218008131FE58C90316"))
                    return CardOSVersion.GT_OS_5_3;
                else
                    return CardOSVersion.Unknown;
            }
            catch (Exception ex)
            {
                // card os version could not be detected...
                return CardOSVersion.Unknown;
            }
        }
        #region Card specific data gathering
        /// <summary>
        /// Gets the signature device serial number (sna1, sna2) returnt as concatenated hex string
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        public bool GetSerialNumber(string readerName, out string response)
        {
            try
            {
                string retVal = "";

                // read the unique serial number of the smart card by apdu command "GetSerialNumber"
                // The serial consists of two parts sna1 (4 bytes (8 hex chars) and sna2 (1 byte (2 hex chars).
                // Our SSCD cards (AT and GT cards) have the serial number hardcoded. However, some CardOS cards
                // also allow a custom serial number which is written post-issuing
                if (Connect(readerName))
                {
                    // The file select result is ignored. Only the serial read below decides the
                    // outcome.
                    ExecuteCommand(readerName, "00a40804021fff".ToByteArray(), out byte[] answer);
                    // The serial is returned as the hex of the payload, without the status word.
                    if (TransmitApduBytes("00ca018108".ToByteArray(), out byte[] answerbuffer, out retVal))
                    {
                        response = answerbuffer.ToHexString();
                        return true;
                    }
                    else
                    {
                        response = "";
                        return false;
                    }

                }
                else
                {
                    response = "";
                    return false;
                }
            }
            catch (Exception ex)
            {
                response = "";
                return false;
            }
        }

        /// <summary>
        /// Gets the signature device serial number (sna1, sna2) returnt as concatenated hex string
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        public bool GetSerialNumberATrust(string readerName, out string response)
        {
            try
            {
                string retVal;

                if (Connect(readerName))
                {
                    ExecuteCommand(readerName, "00A4040007A0000001184543".ToByteArray(), out byte[] response2);
                    ExecuteCommand(readerName, "002241b606840188800144".ToByteArray(), out response2);

                    // This returns the hex of the payload, with the status word stripped.
                    if (TransmitApduBytes("80F6000008".ToByteArray(), out byte[] answerbuffer, out retVal))
                    {
                        response = answerbuffer.ToHexString();
                        return true;
                    }
                    else
                    {
                        response = "";
                        return false;
                    }

                }
                else
                {
                    response = "";
                    return false;
                }
            }
            catch (Exception ex)
            {
                response = "";
                return false;
            }
        }

        /// <summary>
        /// ANMELDESIGNATUR - Gets the public_key[1] (see ENS Clienty Sales Handbuch)
        /// ATTENTION ATRUST CARD NEEDS TERMINATION BY ANOTHER 00 => Extra method foreseen
        /// </summary>
        /// <param name="readerName">Reader Name to select</param>
        /// <param name="base64certificate">Out params for reading data</param>
        /// <returns>True if success, false if something went wrong</returns>
        /// 
        public bool GetPublicCertificateBlop(string readerName, out string base64certificate)
        {
            try
            {
                if (!Connect(readerName))
                {
                    base64certificate = null;
                    return false;
                }

                // The card OS is queried first because GT 5.0 and GT 5.3 expect different PIN
                // block formats. For any other type verifyAPDU stays null.
                CardOSVersion Type = GetCardOSVersion(readerName);
                byte[] verifyAPDU = null;
                if (Type == CardOSVersion.GT_OS_5_0)
                {
                    // GT 5.0 takes a 12-byte PIN field (Lc 0x0C): the ToPIN result padded with six
                    // FF bytes.
                    verifyAPDU = ("002000810c" + "000000".ToPIN() + "FFFFFFFFFFFF").ToByteArray();
                }
                else if (Type == CardOSVersion.GT_OS_5_3)
                {
                    // GT 5.3 takes an 8-byte field (Lc 0x08) that starts with control byte 0x26,
                    // followed by the digits and FF padding, matching the layout of getFormat2PIN.
                    verifyAPDU = ("002000810826" + "000000" + "FFFFFFFF").ToByteArray();
                }

                ExecuteCommand(readerName, "00A4040007A0000001184543".ToByteArray(), out byte[] response);
                // After the select, the commands use the reader-less overload and so run on the
                // connection already held by m_Reader.
                ExecuteCommand("002241b606840188800144".ToByteArray(), out response);
                ExecuteCommand(verifyAPDU, out response);
                ExecuteCommand("00A4000002c002".ToByteArray(), out response);

                // read certificate
                int offset = 0;
                byte[] apdu = new byte[5];
                apdu[0] = 0x00;
                apdu[1] = 0xB0; // Read Binary
                apdu[4] = 0xFF;                    // Length to read
                byte[] receiveBuffer = new byte[512];
                byte[] certData = new byte[512];

                int max_loop = 0;

                do
                {
                    // This cap bounds the loop if the card keeps answering 9000. It is reached
                    // after 32767 reads.
                    if (max_loop++ == Int16.MaxValue)
                    {
                        base64certificate = null;
                        return false;
                    }

                    apdu[2] = (byte)(0x7F & offset >> 8);       // Offset High Byte (7 bits)
                    apdu[3] = (byte)(0xff & offset);             // Offset Low Byte 

                    // This overload returns the raw reply with its status word, and the loop below
                    // reads those last two bytes itself.
                    if (!ExecuteCommand(apdu, out receiveBuffer))
                    {
                        base64certificate = null;
                        return false;
                    }
                    string statusword = Extensions.ToHexString(receiveBuffer.Skip(receiveBuffer.Length - 2).ToArray());

                    Array.Resize(ref certData, certData.Length + receiveBuffer.Length - 2);
                    Buffer.BlockCopy(receiveBuffer, 0, certData, offset, receiveBuffer.Length - 2);


                    if (statusword != "9000")
                    {
                        X509Certificate2 x509 = new X509Certificate2(certData.Take(offset).ToArray());
                        base64certificate = Convert.ToBase64String(x509.Export(X509ContentType.Cert));
                        // Do not dispose the reader yet
                        return true;
                    }
                    offset += (receiveBuffer.Length - 2);

                } while (true);
            }
            catch (Exception ex)
            {
                // return value
                base64certificate = null;
                return false;
            }
        }
        #endregion


        #region Private data handling methods
        /// <summary>
        /// Executes a command on chip and returns the result
        /// </summary>
        /// <param name="readerName">Reader to use</param>
        /// <param name="command">command to be executed</param>
        /// <param name="response">response buffer for the command</param>
        /// <returns>true if succeeded or false on error</returns>
        public bool ExecuteCommand(string readerName, byte[] command, out byte[] response)
        {
            // Each call runs Connect again, which re-enumerates readers and reconnects. This makes
            // every command standalone, but it also replaces m_Reader each time.
            try
            {
                if (Connect(readerName))
                {
                    string retVal;

                    if (TransmitApduBytes(command, out response, out retVal) == true)
                        return true;
                    else
                    {
                        // On a card error the response holds the status text as UTF-8 bytes, not
                        // card data. Callers must check the return value before using the
                        // response.
                        response = Encoding.UTF8.GetBytes(retVal);
                        return false;
                    }
                }
                else
                {
                    response = null;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are turned into false, with the message bytes placed in the response,
                // so this method never throws to its callers.
                response = Encoding.UTF8.GetBytes(ex.Message);
                return false;
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Sign AT 5.3 cards
        /// </summary>
        /// <param name="readerName">Reader Name</param>
        /// <param name="data">Data to sign as byte array</param>
        /// <param name="signature">Out buffer for signature</param>
        /// <param name="pin">Out buffer for signature</param>
        /// <param name="cardType">Type of card</param>
        /// <returns>returns true on succes</returns>
        public bool SignDataAT53(string readerName, byte[] data, out byte[] signature, string pin, CardOSVersion cardType)
        {
            try
            {
                // The file select result is ignored, so only the PIN verify gates signing.
                byte[] selectApdu = "00A4000C02DF01".ToByteArray();

                byte[] verifyAPDU = ("002000810826" + pin + "FFFFFFFF").ToByteArray();
                SHA256Managed crypt = new System.Security.Cryptography.SHA256Managed();
                byte[] hash = crypt.ComputeHash(data);

                byte[] apduBuffer = PsoCdsApdu(hash);

                ExecuteCommand(readerName, selectApdu, out byte[] response);
                if (!ExecuteCommand(readerName, verifyAPDU, out response))
                {
                    signature = null;
                    return false;
                }
                // The signature is the payload of the PSO command; a refused sign returns false.
                if (!ExecuteCommand(readerName, apduBuffer, out response))
                {
                    signature = null;
                    return false;
                }
                signature = response;
                return true;
            }
            catch (Exception ex)
            {
                signature = null;
                return false;
            }
        }

        /// <summary>
        /// Sign AT 5.0/GT 5.0/GT 5.3/AT4.0 cards
        /// </summary>
        /// <param name="readerName">Reader Name</param>
        /// <param name="data">Data to sign as byte array</param>
        /// <param name="signature">Out buffer for signature</param>
        /// <param name="pin">Out buffer for signature</param>
        /// <param name="cardType">Type of card</param>
        /// <returns>returns true on succes</returns>
        public bool SignData(string readerName, byte[] data, out byte[] signature, string pin, CardOSVersion cardType)
        {
            try
            {
                byte[] verifyAPDU = null;
                // Only the GT 5.0, GT 5.3 and AT 5.3 verify formats are handled. Every other card
                // type is refused before anything is sent.
                if (cardType == CardOSVersion.GT_OS_5_0)
                {
                    verifyAPDU = ("002000810c" + pin.ToPIN() + "FFFFFFFFFFFF").ToByteArray();
                }
                else if (cardType == CardOSVersion.GT_OS_5_3)
                {
                    // This path passes the PIN into the hex string unconverted, so pin must
                    // already be hex digits that form a valid 8-byte block after the 0x26 control
                    // byte.
                    verifyAPDU = ("002000810826" + pin + "FFFFFFFF").ToByteArray();
                }
                else if (cardType == CardOSVersion.AT_OS_5_3)
                {
                    verifyAPDU = ("002000810826" + pin + "FFFFFFFF").ToByteArray();
                }
                else
                {
                    signature = null;
                    return false;
                }

                SHA256Managed crypt = new System.Security.Cryptography.SHA256Managed();
                byte[] hash = crypt.ComputeHash(data);

                byte[] apduBuffer = PsoCdsApdu(hash);                

                // The file select result is ignored. The verify that follows decides success.
                ExecuteCommand(readerName, "00a40804021fff".ToByteArray(), out byte[] response);
                if (!ExecuteCommand(readerName, verifyAPDU, out response))
                {
                    signature = null;
                    return false;
                }
                if (!ExecuteCommand(readerName, apduBuffer, out response))
                {
                    signature = null;
                    return false;
                }
                signature = response;

                return true;
            }
            catch (Exception ex)
            {
                signature = null;
                return false;
            }
        }

        public string conv(byte[] data)
        {
            string result = System.Text.Encoding.UTF8.GetString(data);
            return result;
        }

        /// <summary>
        /// Sign AT932
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="data"></param>
        /// <param name="signature"></param>
        /// <param name="pin"></param>
        /// <returns></returns>
        public bool SignDataAtrust(string readerName, byte[] data, out byte[] signature, string pin)
        {
            try
            {
                byte[] signapdu = new byte[37];
                // Trailing 0 needed to make the PIN a 0-terminated string
                byte[] verifyAPDU = ("0020008108" + pin.ToPIN() + "0000").ToByteArray();
                signature = null;
                byte[] signCmd = "002A908120".ToByteArray();   // 'PSO: Compute Digital Signature'
                // The fixed header 00 2A 90 81 20 fills bytes 0..4, and the 32-byte hash follows
                // at offset 5.
                Buffer.BlockCopy(signCmd, 0, signapdu, 0, signCmd.Length);

                //
                // create SHA256 hash adn store in signapdu
                //
                SHA256Managed crypt = new System.Security.Cryptography.SHA256Managed();
                byte[] hash = crypt.ComputeHash(data);
                Buffer.BlockCopy(hash, 0, signapdu, 5, 32);


                //
                // and the apdu command themselves
                //
                if (!ExecuteCommand(readerName, "00A4040007A0000001184543".ToByteArray(), out byte[] response))
                    return false;
                if (!ExecuteCommand(readerName, "002241b606840188800144".ToByteArray(), out response))
                    return false;
                if (!ExecuteCommand(readerName, verifyAPDU, out response))
                    return false;
                if (!ExecuteCommand(readerName, signapdu, out response))
                    return false;
                if (!ExecuteCommand(readerName, "002A9E9A00".ToByteArray(), out response))
                    return false;

                signature = response;

                return true;
            }
            catch (Exception ex)
            {
                signature = null;
                return false;
            }
        }
        /// <summary>
        /// Executes APDU command on chip and returns the result
        /// </summary>
        /// <param name="command">APDU Comand to transmit</param>
        /// <param name="response">response buffer</param>
        /// <returns>true if succeeded or false on error</returns>
        public bool ExecuteCommand(byte[] command, out byte[] response)
        {
            try
            {
                string retVal = "";

                // The two-argument TransmitApduBytes ignores status words, so true here means only
                // that the transport succeeded. The reply still ends with SW1 SW2.
                if (TransmitApduBytes(command, out response) == true)
                    return true;
                else
                {
                    // retVal is always empty at this point, so a failed send yields an empty
                    // response array rather than null.
                    response = Encoding.UTF8.GetBytes(retVal);
                    return false;
                }
            }
            catch (Exception ex)
            {
                response = Encoding.UTF8.GetBytes(ex.Message);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Gets the public certifcate (Anmeldesignatur) for AT CardOS 5.0 cards
        /// </summary>
        /// <param name="readerName">Reader Name</param>
        /// <param name="base64certificate">Public certificate as BASE64 encoded X509 certificate</param>
        /// <returns>true on success, else false</returns>
        public bool GetPublicCertificateBlopATrust(string readerName, out string base64certificate)
        {
            try
            {
                if (!Connect(readerName))
                {
                    base64certificate = null;
                    return false;
                }

                // The PIN is fixed here, while the other methods take it as a parameter.
                byte[] verifyAPDU = ("0020008108" + "123456".ToPIN() + "0000").ToByteArray();

                ExecuteCommand(readerName, "00A4040007A0000001184543".ToByteArray(), out byte[] response);
                ExecuteCommand("002241b606840188800144".ToByteArray(), out response);
                ExecuteCommand(verifyAPDU, out response);
                ExecuteCommand("00A4000002c002".ToByteArray(), out response);

                // read certificate
                int offset = 0;
                byte[] apdu = new byte[5];
                apdu[0] = 0x00;
                apdu[1] = 0xB0; // Read Binary
                apdu[4] = 0xFF;                    // Length to read
                byte[] receiveBuffer = new byte[512];
                byte[] certData = new byte[512];

                int max_loop = 0;

                do
                {
                    if (max_loop++ == Int16.MaxValue)
                    {
                        base64certificate = null;
                        return false;
                    }

                    apdu[2] = (byte)(0x7F & offset >> 8);       // Offset High Byte (7 bits)
                    apdu[3] = (byte)(0xff & offset);             // Offset Low Byte 

                    if (!ExecuteCommand(apdu, out receiveBuffer))
                    {
                        base64certificate = null;
                        return false;
                    }
                    string statusword = Extensions.ToHexString(receiveBuffer.Skip(receiveBuffer.Length - 2).ToArray());

                    Array.Resize(ref certData, certData.Length + receiveBuffer.Length - 2);
                    Buffer.BlockCopy(receiveBuffer, 0, certData, offset, receiveBuffer.Length - 2);


                    if (statusword != "9000")
                    {
                        X509Certificate2 x509 = new X509Certificate2(certData.Take(offset).ToArray());
                        base64certificate = Convert.ToBase64String(x509.Export(X509ContentType.Cert));
                        // Do not dispose the reader yet
                        return true;
                    }
                    offset += (receiveBuffer.Length - 2);

                } while (true);
            }
            catch (Exception ex)
            {
                // return value
                base64certificate = null;
                return false;
            }
        }
        /// <summary>
        /// Helper method to create APdu with hash of sha256
        /// </summary>
        /// <param name="sigData"> sha256 hash</param>
        /// <returns>signed data with apdu</returns>
        protected static byte[] PsoCdsApdu(byte[] sigData)
        {
            byte[] apduData = "002a9e9a".ToByteArray();

            byte[] apduBuffer = new byte[7 + sigData.Length + 2];

            // First copy the fixed data to the starting of buffer
            Array.Copy(apduData, 0, apduBuffer, 0, apduData.Length);

            // The length is written as three bytes with the two leading bytes left at zero. Only
            // the low byte carries the size, so any input of 256 bytes or more would be truncated
            // by the cast.
            byte[] sigSize = new byte[3];
            sigSize[2] = (byte)sigData.Length;

            // Copy the size value to the buffer
            Array.Copy(sigSize, 0, apduBuffer, 4, 3);

            // Copy the signature data to the buffer
            Array.Copy(sigData, 0, apduBuffer, 7, sigData.Length);

            // Copy the last 2 bytes to the buffer to complete the APDU
            Array.Copy(new byte[] { 0x01, 0x02 }, 0, apduBuffer, 7 + sigData.Length, 2);
            return apduBuffer;
        }

        /// <summary>
        /// Gets the type of the CardOS (GT/AT/Unknown)
        /// </summary>
        /// <param name="readername">Reader Name</param>
        /// <returns>The type of CardOS chip</returns>
        public CardOSVersion GetCardOSVersion(string readername)
        {
            // This Connect is needed because the reader-less ExecuteCommand below sends on the
            // current m_Reader.
            Connect(readername);
            CardOSVersion result;
            string analysis = string.Empty;
            // Get card type

            var apduGetCardType = "00ca018202".ToByteArray();
            byte[] responseBuffer = null;
            if (ExecuteCommand(apduGetCardType, out responseBuffer))
            {
                // Only the first two reply bytes are compared, in lowercase hex. c901 and c903 map
                // to the two GT versions, and anything else, including every AT card, gives
                // Unknown.
                analysis = responseBuffer.Take(2).ToArray().ToHexString();
                if (analysis == "c901")
                    result = CardOSVersion.GT_OS_5_0;
                else if (analysis == "c903")
                    result = CardOSVersion.GT_OS_5_3;
                else
                    result = CardOSVersion.Unknown;
            }
            else
                result = CardOSVersion.Unknown;
            Disconnect();
            return result;
        }


        /// <summary>
        /// Verifies the PIN for AT or GT cards
        /// </summary>
        /// <param name="readerName">Reader name to use</param>
        /// <param name="pin">PIN to check</param>
        /// <param name="cardType">Cardtype to use</param>
        /// <returns>true on success, else false</returns>
        public bool VerifyPinGT(string readerName, string pin, CardOSVersion cardType)
        {
            byte[] format2PIN = getFormat2PIN(pin);

            byte[] selectApdu = "00a40804021fff".ToByteArray();
            byte[] verifyAPDU = null;
            // Any card type other than the two GT versions leaves verifyAPDU null, and it is still
            // passed to ExecuteCommand.
            switch (cardType)
            {
                case CardOSVersion.GT_OS_5_0:
                    verifyAPDU = ("002000810c" + pin.ToPIN() + "FFFFFFFFFFFF").ToByteArray();
                    break;
                case CardOSVersion.GT_OS_5_3:
                    verifyAPDU = ("002000810826" + pin + "FFFFFFFF").ToByteArray();
                    break;
            }


            ExecuteCommand(readerName, selectApdu, out byte[] response1);
            if (!ExecuteCommand(readerName, verifyAPDU, out byte[] response))
                return false;

            return true;
        }

        /// <summary>
        /// Verifies the pin on AT card
        /// </summary>
        /// <param name="readerName">Reader name to use</param>
        /// <param name="pin">PIN to check</param>
        /// <returns>true on success, else false</returns>
        public bool VerifyPinAT(string readerName, string pin)
        {
            byte[] format2PIN = getFormat2PIN(pin);

            byte[] selectApdu = "00A4000C02DF01".ToByteArray();
            // The 8-byte format-2 block (for example 26 12 34 56 FF FF FF FF) is sent as hex after
            // the header 00 20 00 81 08.
            byte[] verifyAPDU = ("0020008108" + format2PIN.ToHexString()).ToByteArray();

            ExecuteCommand(readerName, selectApdu, out byte[] response);
            return ExecuteCommand(readerName, verifyAPDU, out response);
        }

        /// <summary>
        /// Verifies the PIN for AT CardOS 4.0
        /// </summary>
        /// <param name="readerName">Name of card reader</param>
        /// <param name="pin">PIN to use</param>
        /// <returns>true if success, else false</returns>
        public bool VerifyPinAT40(string readerName, string pin)
        {
            // The ToPIN result plus "0000" must come to 8 bytes so that it matches Lc 08 in the
            // header.
            byte[] verifyAPDU = ("0020008108" + pin.ToPIN() + "0000").ToByteArray();
            ExecuteCommand(readerName, "00A4040007A0000001184543".ToByteArray(), out byte[] response);
            return ExecuteCommand(readerName, verifyAPDU, out response);
        }

        /// <summary>
        /// Gets the public certificate from the device
        /// </summary>
        /// <param name="readerName">Reader to use</param>
        /// <returns></returns>
        public X509Certificate2 getCertificate(string readerName)
        {
            // Get certificate from device
            var certificate = getBuffer(readerName, false);
            // This throws if the buffer read from the card is empty or is not a parseable
            // certificate.
            var x509 = new X509Certificate2(certificate);
            return x509;
        }

        /// <summary>
        /// Sends a response without any data (ReadData)
        /// </summary>
        /// <param name="isoReader">Reader to use</param>
        /// <param name="cla">cla</param>
        /// <param name="ins">ins</param>
        /// <param name="p1">p1</param>
        /// <param name="p2">p2</param>
        /// <param name="le">le</param>
        /// <returns>Response reader result</returns>
        protected static Response sendCase2APDU(IsoReader isoReader, byte cla, byte ins, byte p1, byte p2, int le = 0)
        {
            // Case 2 sends no data and expects up to Le bytes back. The pcsc-sharp CommandApdu
            // type encodes Le for the active protocol.
            CommandApdu cmd = new CommandApdu(IsoCase.Case2Short, isoReader.ActiveProtocol) { CLA = cla, INS = ins, P1 = p1, P2 = p2, Le = le };
            Response response = isoReader.Transmit(cmd);
            return response;
        }

        /// <summary>
        /// Sends a response with data (WriteData)
        /// </summary>
        /// <param name="isoReader">Reader to use</param>
        /// <param name="cla">cla</param>
        /// <param name="ins">ins</param>
        /// <param name="p1">p1</param>
        /// <param name="p2">p2</param>
        /// <param name="data">data send</param>
        /// <returns>Response of reader</returns>
        protected static Response sendCase3APDU(IsoReader isoReader, byte cla, byte ins, byte p1, byte p2, byte[] data)
        {
            // Case 3 sends data and expects no reply data.
            CommandApdu cmd = new CommandApdu(IsoCase.Case3Short, isoReader.ActiveProtocol) { CLA = cla, INS = ins, P1 = p1, P2 = p2, Data = data };
            Response response = isoReader.Transmit(cmd);
            return response;
        }

        /// <summary>
        /// Helper method to get reader
        /// </summary>
        /// <param name="readerName">Reader to use</param>
        /// <returns>PC SC reader</returns>
        private IsoReader GetIsoReader(string readerName)
        {
            var context = new SCardContext();
            context.Establish(SCardScope.System);
            // The context created here is not stored. The reader connects in shared mode, so other
            // applications can still use the card.
            IsoReader isoReader = new IsoReader(context, readerName, SCardShareMode.Shared, SCardProtocol.Any, false);
            return isoReader;
        }

        /// <summary>
        /// Helper method to read the certificate in ATrust Card
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="onlyFirst"></param>
        /// <returns></returns>
        protected byte[] getBuffer(string readerName, bool onlyFirst)
        {
            // select the main file
            ExecuteCommand(readerName, "00A4000C023F00".ToByteArray(), out byte[] answer);
            // select the EF.ATR - file
            ExecuteCommand(readerName, "00A4000C02DF01".ToByteArray(), out answer);
            // select the card certificate - file
            ExecuteCommand(readerName, "00A4000C02C000".ToByteArray(), out answer);

            byte[] result = null;
            using (MemoryStream ms = new MemoryStream())
            {
                int offset = 0;
                while (true)
                {
                    // send request
                    Response response = sendCase2APDU(GetIsoReader(readerName), 0x00, 0xB0, (byte)(offset >> 8), (byte)offset, 255);
                    // Reading stops at the first non-9000 status, which is the normal end of the
                    // file. The bytes read so far are returned, and the result is empty if the
                    // first read fails.
                    if (response.StatusWord != 0x9000)
                        break;
                    byte[] buffer = response.GetData();
                    ms.Write(buffer, 0, buffer.Length);
                    // onlyFirst returns just the first chunk of at most 255 bytes, without reading
                    // the rest.
                    if (onlyFirst)
                        break;
                    offset = offset + buffer.Length;
                }
                result = ms.ToArray();
            }
            return result;
        }

        private static byte[] APPLICATION_ID = { 0xA0, 0x00, 0x00, 0x01, 0x18, 0x45, 0x43 };
        private static byte[] FILE_ID = { 0xC0, 0x02 };
        private static byte[] TLV = { 0x84, 0x01, 0x88, 0x80, 0x01, 0x44 };

        /// <summary>
        /// Helper method to the PIN for signing process
        /// </summary>
        /// <param name="pin">PIN as string</param>
        /// <returns>PIN a byte after "ToByte"</returns>
        public static byte[] getFormat2PIN(string pin)
        {
            // Only 4- or 6-digit PINs are accepted, because the layout below has room for exactly
            // three packed digit bytes. Any other length throws instead of returning.
            if ((pin.Length != 6) && (pin.Length != 4))
                throw new Exception("Wrong PIN length");

            // Result layout for "123456": 26 12 34 56 FF FF FF FF. For "1234" it is 24 12 34 FF FF
            // FF FF FF.
            byte[] formattedPIN = new byte[8];

            // First byte is control byte
            formattedPIN[0] = (byte)(0x20 | pin.Length);

            char[] pinChars = pin.ToCharArray();

            // PIN Bytes one and two
            formattedPIN[1] = (byte)(((pinChars[0] - '0') << 4) | pinChars[1] - '0');


            // And byte three and four
            formattedPIN[2] = (byte)(((pinChars[2] - '0') << 4) | pinChars[3] - '0');
            // PIN is eigher 6chars or 4 chars long, if 4 chars only, we need to fill a ff
            if (pin.Length == 6)
                formattedPIN[3] = (byte)(((pinChars[4] - '0') << 4) | pinChars[5] - '0');
            else
                formattedPIN[3] = (byte)0xFF;

            // and register 5 to 8 must be padding with ff
            formattedPIN[4] = 0xFF;
            formattedPIN[5] = 0xFF;
            formattedPIN[6] = 0xFF;
            formattedPIN[7] = 0xFF;

            return formattedPIN;
        }

        private static char[] exampleCardPIN = { '1', '2', '3', '4', '5', '6' };
        private static byte[] exampleSha256Hash = { 0x00, 0x2A, 0x90, 0x81, 0x20, // Data header for SHA256 hash command
                        0xE3, 0xB0, 0xC4, 0x42, 0x98, 0xFC, 0x1C, 0x14, // SHA256 hash 
                        0x9A, 0xFB, 0xF4, 0xC8, 0x99, 0x6F, 0xB9, 0x24,
                        0x27, 0xAE, 0x41, 0xE4, 0x64, 0x9B, 0x93, 0x4C,
                        0xA4, 0x95, 0x99, 0x1B, 0x78, 0x52, 0xB8, 0x55 };
    }
}
