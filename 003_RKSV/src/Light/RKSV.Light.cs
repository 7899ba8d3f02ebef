/*
 * Turns receipt data into JWS compact tokens signed by a smart card, renders them as QR and text
 * images, reads card certificates and exports tokens as JSON. SignReceipt and SignReceiptSpecial
 * call SignRKSVReceipt or SignRKSVReceiptSpecial. Those fetch the card's certificate serial and
 * build the underscore-joined payload through ConcatenateFields or ConcatenateFieldsSpecial. They
 * then wrap it as header.payload and have SignStringRKVCard sign it, and GetQrCode renders the
 * finished token. Every card operation asks m_APDU.GetCardType anew and branches on the
 * CardOSVersion. The AES-CTR helpers derive their IV with GetIV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Numerics;

using PCSC;

using RKSV.Light.APDU;
using RKSV.Light.Common;
using RKSV.Light.Database;
using RKSV.Light.Shared;


using System.Security.Cryptography.X509Certificates;

using Gma.QrCodeNet.Encoding;
using Gma.QrCodeNet.Encoding.Windows.Forms;
using System.Drawing;


using RKSVComComplete;
using System.ServiceModel;
using RKSV.Common.Extensions;

namespace RKSV.Light
{
    public class RKSVLight
    {
        /// <summary>
        /// Receipt, card and cash box store that ExportRechnungen reads; that method dereferences
        /// it directly, so it has to hold a store before the export is called.
        /// </summary>
        private RKSVLightDB m_database;
        public dsRKSVLightDev.dtRKSVCompaniesRow m_CurrentCompany { get; set; }

        public dsRKSVLightDev.dtRKSVKassaRow m_CurrentCashBox { get; set; }

        public dsRKSVLightDev.dtRKSVCardsRow m_CurrentCard { get; set; }


        /// <summary>
        /// One card channel shared by every card operation here: type detection, certificate reads,
        /// signing and signature verification all go through this instance.
        /// </summary>
        private APDUMaster m_APDU = new APDUMaster();

        private DBUserCredentials m_CurrentUser = new DBUserCredentials();

        private string m_readername = string.Empty;

        public RKSVLight()
        {

        }

        /// <summary>
        /// Splits receipt.JWSToken at dots and Base64Url-decodes part 1 (payload) and part 2
        /// (signature). It joins the payload text and the signature in standard Base64 with an
        /// underscore. That text becomes both the 256x256 QR image and the OCRA image, each
        /// returned as Base64 of JPEG bytes. A token with fewer than three parts or bad Base64Url
        /// throws, which is caught here: output is null and the error code is 1. The ref receipt is
        /// only read.
        /// </summary>
        public RetVal GetQrCode(ref RKSVReceipt receipt, out RKSVReceiptOutput output)
        {
            try
            {
                using Bitmap bm = new Bitmap(256, 256);
                using QrCodeImgControl qr = new QrCodeImgControl();

                // The control and the bitmap share one 256x256 size, so the drawn control covers
                // the whole bitmap.
                qr.Width = 256;
                qr.Height = 256;

                string[] ret = receipt.JWSToken.Split('.');
                byte[] payload = Base64UrlDecode(ret[1]);
                byte[] signature = Base64UrlDecode(ret[2]);

                qr.BackColor = Color.White;
                // The signature switches from the token's Base64Url alphabet to standard Base64
                // here, so the QR text is not simply the token parts joined together.
                qr.Text = System.Text.Encoding.UTF8.GetString(payload) + "_" + Convert.ToBase64String(signature);
                qr.DrawToBitmap(bm, new Rectangle(0, 0, 256, 256));
                using MemoryStream ms = new MemoryStream();
                bm.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                output = new RKSVReceiptOutput();
                output.JWSToken = receipt.JWSToken;
                output.QROutput = System.Convert.ToBase64String(ms.ToArray());
                output.QRText = qr.Text;

                // Built with the same expression as qr.Text, so OCRAText always equals QRText.
                string msg = System.Text.Encoding.UTF8.GetString(payload) + "_" + Convert.ToBase64String(signature);
                using System.Drawing.Image imgOCRA = GetOCRAImage(msg);
                using MemoryStream msOCRA = new MemoryStream();
                imgOCRA.Save(msOCRA, System.Drawing.Imaging.ImageFormat.Jpeg);
                output.OCRAOutput = System.Convert.ToBase64String(msOCRA.ToArray());
                output.OCRAText = msg;

                return RetVal.OK();
            }
            catch (Exception e)
            {
                output = null;
                return RetVal.Error(e.Message, 1);
            }
        }

        /// <summary>
        /// Draws the text in 16-point Courier New, black on a white 1000x200 bitmap, after breaking
        /// it into lines; whatever does not fit the fixed bitmap is not drawn. The caller owns and
        /// disposes the returned image, as GetQrCode does with its using declaration.
        /// </summary>
        private System.Drawing.Image GetOCRAImage(string input)
        {
            System.Drawing.Image imgres = new Bitmap(1000, 200);
            using Graphics g = Graphics.FromImage(imgres);
            g.Clear(Color.White);

            using FontFamily fontfam = new FontFamily("Courier New");
            using System.Drawing.Font font = new System.Drawing.Font(fontfam, 16, FontStyle.Regular);


            SizeF s = g.MeasureString(input, font);

            // The loop re-reads input.Length after each insert and indexes the grown string, so
            // breaks land at 0, 64, 128 and so on in the new string. Traced: position 0 gets a
            // break, so the first drawn line is empty. Original characters then fill positions 2
            // to 63 before the next break at 64, giving lines of 62 characters each.
            for (int n = 0; n < input.Length; n++)
            {
                if (n % 64 == 0)
                {
                    input = input.Insert(n, "\r\n");
                }
            }
            g.DrawString(input, font, Brushes.Black, new Point(1, 1));

            g.Save();

            return imgres;
        }

        /// <summary>
        /// Produces the same text that GetQrCode puts into QRText and OCRAText, without rendering
        /// images. SignReceipt uses it for a token whose signature part is the failure text. On a
        /// malformed token it returns code 1 and qrOutput is null.
        /// </summary>
        public RetVal GetQrCodeString(string jwsInput, out string qrOutput)
        {
            try
            {
                string[] ret = jwsInput.Split('.');
                byte[] payload = Base64UrlDecode(ret[1]);
                byte[] signature = Base64UrlDecode(ret[2]);
                qrOutput = System.Text.Encoding.UTF8.GetString(payload) + "_" + Convert.ToBase64String(signature);

                return RetVal.OK();
            }
            catch (Exception e)
            {
                qrOutput = null;
                return RetVal.Error(e.Message, 1);
            }
        }

        /// <summary>
        /// Reads the signing certificate from the card in the reader and returns it as standard
        /// Base64; the read path depends on the card's OS version. Only GT_OS_5_3 also fills chain,
        /// read from the card itself; the others leave it empty. For a card type matching no case,
        /// certificate stays null and the result is still OK. Any reader or parse exception gives
        /// code 1.
        /// </summary>
        public RetVal GetCardCertificate(string readerName, out string certificate, out string chain)
        {
            certificate = null;
            chain = string.Empty;

            try
            {
                // The card type is detected on each call, so a card swapped between calls is
                // picked up.
                CardOSVersion osResult = this.m_APDU.GetCardType(readerName);

                switch (osResult)
                {
                    case CardOSVersion.AT_OS_4_0:
                        this.m_APDU.GetPublicCertificateBlopATrust(readerName, out certificate);
                        chain = string.Empty;

                        break;

                    case CardOSVersion.AT_OS_5_3:

                        byte[] certA53 = this.m_APDU.GetCertAT53(readerName);
                       
                        // The AT_OS_5_3 bytes are parsed as an X509 certificate and re-exported
                        // through RawData, so malformed bytes surface here as an exception. The GT
                        // results are encoded exactly as read.
                        X509Certificate2 cert = new X509Certificate2(certA53);
                        certificate = System.Convert.ToBase64String(cert.RawData);

                        chain = string.Empty;

                        break;
                    case CardOSVersion.GT_OS_5_0:
                        byte[] cert1 = this.m_APDU.GetCert(readerName);
                        certificate = System.Convert.ToBase64String(cert1);

                        chain = string.Empty;
                        break;
                    case CardOSVersion.GT_OS_5_3:
                        byte[] cert2 = this.m_APDU.GetCert(readerName);
                        certificate = System.Convert.ToBase64String(cert2);

                        // The bool result is not checked. On failure, chain holds the exception
                        // message instead of the JSON fragment, and the method still returns OK.
                        this.GetCertificateChainOffline_GT53(readerName, out chain);
                       
                        break;
                }

                return RetVal.OK();
            }
            catch (Exception e)
            {
                return RetVal.Error(e.Message, 1);
            }
        }


        /// <summary>
        /// Signs the receipt and renders its QR and OCRA output. When card signing returns false,
        /// the token is assembled from the header and payload that SignRKSVReceipt already set,
        /// with the fixed failure text as its signature. The QR output is still produced in that
        /// case, and the result is an error without a code. A QR failure gives code 15. An
        /// exception anywhere, including in the previous-receipt fallback, returns code 1 with the
        /// full exception text.
        /// </summary>
        public RetVal SignReceipt(RKSVReceipt receipt, out RKSVReceiptOutput output, byte[] aeskey, string cardSerial, string cardPIN, string reader)
        {
            try
            {
                bool isFailure = false;
                output = new RKSVReceiptOutput();


                // Try signing
                if (!SignRKSVReceipt(ref receipt, out byte[] chainedBytes, out byte[] signature, aeskey, cardPIN, reader))
                {
                    byte[] failedSignature = System.Text.Encoding.UTF8.GetBytes("Sicherheitseinrichtung ausgefallen");
                    output.JWSToken = receipt.JWSHeader + "." + receipt.JWSPayload + "." + Base64UrlEncode(failedSignature);
                    // GetQrCode below replaces output with a new object, so these two assignments
                    // are overwritten; the failure token reaches the output through
                    // receipt.JWSToken, which is set next.
                    GetQrCodeString(output.JWSToken, out string qrString);
                    output.QRText = qrString;

                    receipt.JWSToken = output.JWSToken;
                    isFailure = true;
                }
                else
                {
                    isFailure = false;

                }

                // QR GEN
                if (GetQrCode(ref receipt, out output).Passed == false)
                {
                    return RetVal.Error("Sicherheitseinrichtung ausgefallen", 15);
                }
                else
                {
                    if (isFailure == false)
                    {
                        return RetVal.OK();
                    }
                    else
                    {
                        return RetVal.Error("Sicherheitseinrichtung ausgefallen");
                    }

                }

            }
            catch (Exception e)
            {
                output = null;
                return RetVal.Error("RKSVLight: " + e.ToString(), 1);
            }
        }


        /// <summary>
        /// Same flow as SignReceipt, but the payload carries specialMarker in place of the
        /// encrypted turnover counter (see ConcatenateFieldsSpecial). Parameter order differs:
        /// reader comes before cardPIN here, while SignReceipt takes cardPIN before reader. A QR
        /// failure here returns an error with no code instead of 15, and an exception returns code
        /// 1 with only the message.
        /// </summary>
        public RetVal SignReceiptSpecial(string specialMarker, RKSVReceipt receipt, out RKSVReceiptOutput output, byte[] aeskey, string reader, string cardPIN)
        {
            try
            {
                bool isFailure = false;
                output = new RKSVReceiptOutput();

                // Try signing
                if (!SignRKSVReceiptSpecial(specialMarker, ref receipt, out byte[] chainedBytes, out byte[] signature, aeskey, cardPIN, reader))
                {
                    byte[] failedSignature = System.Text.Encoding.UTF8.GetBytes("Sicherheitseinrichtung ausgefallen");
                    // Unlike SignReceipt, only receipt.JWSToken is set here; GetQrCode derives the
                    // QR text from it.
                    receipt.JWSToken = receipt.JWSHeader + "." + receipt.JWSPayload + "." + Base64UrlEncode(failedSignature);

                    isFailure = true;
                }

                // QR GEN
                if (GetQrCode(ref receipt, out output).Passed == false)
                {
                    return RetVal.Error("Sicherheitseinrichtung ausgefallen");
                }
                else
                {
                    if (isFailure == false)
                    {
                        return RetVal.OK();
                    }
                    else
                    {
                        return RetVal.Error("Sicherheitseinrichtung ausgefallen");
                    }
                }
            }
            catch (Exception e)
            {
                output = null;
                return RetVal.Error(e.Message, 1);
            }
        }
   
        public RetVal RegisterNewCard(DBUserCredentials credencials, ref RKSVCard card, RKSVCashBox cashbox, bool isUpdate = true)
        {

            return RetVal.Error("Not implemented yet.", 255);
        }

        public RetVal RegisterNewCashBox(DBUserCredentials credencials, ref RKSVCashBox cashbox, bool isUpdate = true)
        {

            return RetVal.Error("Not implemented yet.", 255);
        }

        public RetVal RegisterNewUser(DBUserCredentials credencials, ref RKSVUser user, bool isUpdate = true)
        {

            return RetVal.Error("Not implemented yet.", 255);

        }

        public RetVal RegisterNewCompany(DBUserCredentials credencials, ref RKSVUser user, bool isUpdate = true)
        {
            
            return RetVal.Error("Not implemented yet.", 255);

        }

        public RetVal RemoveStoredCard(DBUserCredentials credencials, ref RKSVCard card)
        {

            return RetVal.Error("Not implemented yet.", 255);
        }

        public RetVal RemoveStoredCashBox(DBUserCredentials credencials, ref RKSVCashBox cashbox)
        {
           
            return RetVal.Error("Not implemented yet.", 255);
        }

        public RetVal RemoveStoredUser(DBUserCredentials credencials, ref RKSVUser user)
        {

            return RetVal.Error("Not implemented yet.", 255);

        }

        public RetVal RemoveStoredCompany(DBUserCredentials credencials, ref RKSVCompany company)
        {
            
            return RetVal.Error("Not implemented yet.", 255);
        }

        public RetVal ExportReceipts(DBUserCredentials credencials, DateTime from, DateTime to, out List<RKSVReceipt> receipts)
        {
            receipts = null;

            return RetVal.Error("Not implemented yet.", 255);

            
        }

        public RetVal ExportReceiptsJWS(DBUserCredentials credencials, DateTime from, DateTime to, out List<string> receipts)
        {
           
            receipts = null;
            return RetVal.Error("Not implemented yet.", 255);
        }

        /// <summary>
        /// Returns OK without touching reader or card, so it reports only that this object can be
        /// called.
        /// </summary>
        public RetVal IsServiceAvailable()
        {
            return RetVal.OK();
        }

        public RetVal AssignNewUserPassword(DBUserCredentials credencials, RKSVUser user)
        {

            return RetVal.Error("Not implemented yet.", 255);

        }

        public RetVal GetCardInReader(string readername, out RKSVCard card)
        {
            try
            {

                card = null;

                return RetVal.OK();
            }
            catch (Exception e)
            {
                card = null;
                return RetVal.Error(e.Message, 1);
            }


        }

        public RetVal GetUsers(DBUserCredentials credencials, List<RKSVUser> users)
        {

            return RetVal.Error("Not implemented yet.", 255);
        }

        public RetVal GetCompanies(DBUserCredentials credencials, List<RKSVCompany> companies)
        {
            
            return RetVal.Error("Not implemented yet.", 255);
        }

        public RetVal GetCards(DBUserCredentials credencials, List<RKSVCard> cards)
        {

            return RetVal.Error("Not implemented yet.", 255);
        }

        public RetVal GetCashBoxes(DBUserCredentials credencials, List<RKSVCashBox> cashboxes)
        {
            return RetVal.Error("Not implemented yet.", 255);
        }

        public RetVal VerifyReceiptsQR(DBUserCredentials credencials, string QRStringCurrent, string QRStringPrevious)
        {

            return RetVal.Error("Not implemented yet.", 255);
        }

        public RetVal VerifyReceiptsOCRA(DBUserCredentials credencials, string OCRAStringCurrent, string OCRAStringPrevious)
        {

            return RetVal.Error("Not implemented yet.", 255);
        }



        /// <summary>
        /// Formats the value as year-month-dayThour:minute:second with 4, 2, 2, 2, 2 and 2
        /// zero-padded digits on a 24-hour clock. Fractions of a second are dropped and no offset
        /// is added, so the DateTime's Kind is not reflected. The receipt payloads use this for the
        /// receipt time.
        /// </summary>
        public static string ConvertDateTimeToISOTime(DateTime date)
        {

            string year = date.Year.ToString("D4");
            string month = date.Month.ToString("D2");
            string day = date.Day.ToString("D2");

            string hour = date.Hour.ToString("D2");
            string minute = date.Minute.ToString("D2");
            string second = date.Second.ToString("D2");

            string output = year + "-" + month + "-" + day + "T" + hour + ":" + minute + ":" + second;

            return output;
        }

        /// <summary>
        /// Converts a hex string to its decimal text. With AllowHexSpecifier, a first digit of 8 to
        /// F makes the value negative: "FF" yields "-1", while "0FF" yields "255". A "0x" prefix is
        /// not accepted and throws a FormatException.
        /// </summary>
        public static string BigIntegerConversion(string hexstring)
        {
            BigInteger result = BigInteger.Parse(hexstring, System.Globalization.NumberStyles.AllowHexSpecifier);
            return result.ToString();
        }


        /// <summary>
        /// Encrypts with Aes256CounterMode under key, using the IV that GetIV derives from the cash
        /// box id and receipt number, so each (kassenid, renummer) pair gets its own counter start.
        /// Closing the CryptoStream before ToArray flushes its final block into ms. Exceptions give
        /// code 1 and a null encrypted.
        /// </summary>
        public RetVal EncryptAES256_CTR(byte[] decrypted, out byte[] encrypted, byte[] key, string kassenid, string renummer)
        {


            try
            {

                byte[] iv = GetIV(kassenid, renummer);


                Aes256CounterMode ctr = new Aes256CounterMode(iv);

                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, ctr.CreateEncryptor(key, null), CryptoStreamMode.Write);
                cs.Write(decrypted, 0, decrypted.Length);
                cs.Close();

                encrypted = ms.ToArray();

                ctr.Dispose();

                return RetVal.OK();
            }
            catch (Exception e)
            {
                encrypted = null;
                return RetVal.Error(e.Message, 1);
            }
        }

        /// <summary>
        /// Mirrors EncryptAES256_CTR with CreateDecryptor. It recovers the plain bytes only with
        /// the same key, kassenid and renummer, because those fix the IV.
        /// </summary>
        public RetVal DecryptAES256_CTR(byte[] encrypted, out byte[] decrypted, byte[] key, string kassenid, string renummer)
        {
            try
            {
                byte[] iv = GetIV(kassenid, renummer);

                Aes256CounterMode ctr = new Aes256CounterMode(iv);

                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, ctr.CreateDecryptor(key, null), CryptoStreamMode.Write);
                cs.Write(encrypted, 0, encrypted.Length);
                cs.Close();

                decrypted = ms.ToArray();

                ctr.Dispose();

                return RetVal.OK();

            }
            catch (Exception e)
            {
                decrypted = null;
                return RetVal.Error(e.Message, 1);
            }
        }

        /// <summary>
        /// Encrypts a UTF-8 string under a 32-byte key derived from password with
        /// Rfc2898DeriveBytes at 1000 iterations. The IV comes from GetIV on a constant id pair
        /// rather than per call. The string overload of DecryptAES256_CTR uses the same salt,
        /// iteration count and IV, so the two round-trip.
        /// </summary>
        public RetVal EncryptAES256_CTR(string password, string decrypted, ref byte[] encrypted)
        {

            try
            {
                byte[] iv = GetIV("00000001", "00000001");

                Aes256CounterMode ctr = new Aes256CounterMode(iv);

                byte[] passwordBytes = System.Text.Encoding.UTF8.GetBytes(password);
                byte[] salt = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 }; // placeholder
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passwordBytes, salt, 1000);

                byte[] rgbkey = key.GetBytes(32);

                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, ctr.CreateEncryptor(rgbkey, null), CryptoStreamMode.Write);
                byte[] decryptedBytes = System.Text.Encoding.UTF8.GetBytes(decrypted);
                cs.Write(decryptedBytes, 0, decryptedBytes.Length);
                cs.Close();

                encrypted = ms.ToArray();

                ctr.Dispose();

                return RetVal.OK();
            }
            catch (Exception e)
            {
                encrypted = null;
                return RetVal.Error(e.Message, 1);
            }
        }

        /// <summary>
        /// Reverses the password overload of EncryptAES256_CTR and decodes the result as UTF-8.
        /// Because decrypted is a ref parameter, a failure leaves the caller's string unchanged,
        /// and only the code 1 result reports it.
        /// </summary>
        public RetVal DecryptAES256_CTR(string password, ref string decrypted, byte[] encrypted)
        {
            try
            {
                byte[] iv = GetIV("00000001", "00000001");

                Aes256CounterMode ctr = new Aes256CounterMode(iv);

                byte[] passwordBytes = System.Text.Encoding.UTF8.GetBytes(password);
                byte[] salt = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 }; // placeholder
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passwordBytes, salt, 1000);

                byte[] rgbkey = key.GetBytes(32);

                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, ctr.CreateDecryptor(rgbkey, null), CryptoStreamMode.Write);
                cs.Write(encrypted, 0, encrypted.Length);
                cs.Close();

                decrypted = System.Text.Encoding.UTF8.GetString(ms.ToArray());

                ctr.Dispose();

                return RetVal.OK();
            }
            catch (Exception e)
            {
                return RetVal.Error(e.Message, 1);
            }
        }


        /// <summary>
        /// Hashes the UTF-8 concatenation of kassenID and belegNummer with SHA-256 and keeps the
        /// first 16 bytes as the counter block. No separator is inserted, so ("AB","C") and
        /// ("A","BC") give the same IV.
        /// </summary>
        public byte[] GetIV(string kassenID, string belegNummer)
        {
            string combined = kassenID + belegNummer;

            byte[] ret = System.Text.Encoding.UTF8.GetBytes(combined);

            SHA256 sha = SHA256.Create();

            ret = sha.ComputeHash(ret);

            byte[] iv = new byte[16];

            System.Array.Copy(ret, 0, iv, 0, 16);

            return iv;
        }

        /// <summary>
        /// JWS compact form uses the URL-safe Base64 alphabet without padding; these two helpers
        /// wrap the Jose library's codec for it.
        /// </summary>
        public static string Base64UrlEncode(byte[] data)
        {
            return Jose.Base64Url.Encode(data);
        }

        public static byte[] Base64UrlDecode(string data)
        {
            return Jose.Base64Url.Decode(data);
        }

        public static string Base32Encode(byte[] data)
        {
            return "0000";
        }

        public static byte[] Base32Decode(string data)
        {
            return "0000".ToByteArray();

        }






        private void Log(string log)
        {


        }

        /// <summary>
        /// Fills rkv.ZertifikatSeriennummer from the card and builds the payload with
        /// ConcatenateFields. It sets JWSHeader and JWSPayload, then signs header.payload on the
        /// card; on success it sets JWSSignature and JWSToken. GetCardType runs outside the try, so
        /// a reader failure there propagates to the caller. Header and payload are set before
        /// signing, which lets SignReceipt build a failure token when this returns false.
        /// </summary>
        public bool SignRKSVReceipt(ref RKSVReceipt rkv, out byte[] chainedBytes, out byte[] signature, byte[] aeskey, string pin, string reader)
        {
            string chainedstring;

            string[] jwssig;
            string jwssigpayload;
            string[] jwssigparts;

            string algoShort = string.Empty;

            CardOSVersion osResult = this.m_APDU.GetCardType(reader);

            try
            {
                bool unknownCard = false;

                switch (osResult)
                {
                    case CardOSVersion.GT_OS_5_0:

                        byte[] cardcert = this.m_APDU.GetCert(reader); 
                        X509Certificate2 certificate = new X509Certificate2(cardcert);

                        rkv.ZertifikatSeriennummer = certificate.SerialNumber;

                        break;

                    case CardOSVersion.GT_OS_5_3:
                        byte[] cardcert2 = this.m_APDU.GetCert(reader); 

                        X509Certificate2 certificate2 = new X509Certificate2(cardcert2);
                        rkv.ZertifikatSeriennummer = certificate2.SerialNumber;

                        break;

                    case CardOSVersion.AT_OS_4_0:

                        string certificate1;
                        this.m_APDU.GetPublicCertificateBlopATrust(reader, out certificate1);
                        X509Certificate2 certificatex = new X509Certificate2(Convert.FromBase64String(certificate1));
                        rkv.ZertifikatSeriennummer = certificatex.SerialNumber;
                        break;

                    // Reads the serial in hex through its own ATrust session instead of parsing an
                    // X509 certificate.
                    case CardOSVersion.AT_OS_5_3:
                        ATrust aTrustObj = new ATrust();

                        aTrustObj.Connect(reader);
                        string serial = aTrustObj.readCertificateSerialHex();

                        rkv.ZertifikatSeriennummer = serial;
                        aTrustObj.Disconenct();

                        break;
                        
                    default:
                        unknownCard = true;
                        break;
                        
                }

                // An unknown card type or an empty serial is pushed into the catch below by
                // throwing, so these cases share the previous-receipt fallback with any exception
                // from the card reads.
                if (rkv.ZertifikatSeriennummer == null || rkv.ZertifikatSeriennummer == string.Empty || unknownCard)
                {
                    throw new NullReferenceException();
                }
            }
            catch (Exception)
            {
                // Take serial number and algorithm from the previous receipt
                jwssig = rkv.SigVorrigerBeleg.Split('.');
                // Traced with a previous payload whose prefix has the form _x_, as the default
                // branch of ConcatenateFields writes. Splitting on underscores gives an empty part
                // 0, the algorithm at 1, cash box id 2, receipt number 3, time 4, five amounts 5
                // to 9, turnover field 10, serial 11 and previous-signature hash 12. Any
                // underscore inside a field shifts these indices. A null or too-short
                // SigVorrigerBeleg throws out of the method.
                jwssigpayload = System.Text.Encoding.UTF8.GetString(Base64UrlDecode(jwssig[1]));
                jwssigparts = jwssigpayload.Split('_');
                rkv.ZertifikatSeriennummer = jwssigparts[11];
                algoShort = jwssigparts[1];
            }

            // Concatenate JWS
            ConcatenateFields(ref rkv, out chainedstring, aeskey, algoShort, osResult);
            chainedBytes = System.Text.Encoding.UTF8.GetBytes(chainedstring);

            // Build header and payload
            string jwsHeader = "{\"alg\":";
            // The header is fixed to ES256 for every card type; card-specific handling lies only
            // in how SignStringRKVCard produces the signature bytes.
            jwsHeader += "\"ES256\"";
            jwsHeader += "}";

            rkv.JWSHeader = Base64UrlEncode(System.Text.Encoding.UTF8.GetBytes(jwsHeader));
            rkv.JWSPayload = Base64UrlEncode(chainedBytes);
            
            // Finalize

            chainedstring = rkv.JWSHeader + "." + rkv.JWSPayload;

            // The signing input is the ASCII text header.payload, as JWS defines it, not the raw
            // payload bytes.
            if (SignStringRKVCard(reader, System.Text.Encoding.UTF8.GetBytes(chainedstring), out byte[] sigDereced, pin))
            {
                signature = sigDereced;

                rkv.JWSSignature = Base64UrlEncode(sigDereced);

                rkv.JWSToken = rkv.JWSHeader + "." + rkv.JWSPayload + "." + rkv.JWSSignature;

                return true;
            }

            // chainedBytes is already set here, so on failure callers still get the payload bytes;
            // only signature is null.
            signature = null;
            return false;
        }

        /// <summary>
        /// Same steps as SignRKSVReceipt, with ConcatenateFieldsSpecial. The serial lookup differs
        /// in two ways. AT_OS_5_3 parses the certificate from GetCertAT53 instead of opening an
        /// ATrust session. An unknown card type returns false at once, without the previous-receipt
        /// fallback and before header or payload are set, so SignReceiptSpecial's failure token
        /// uses whatever JWSHeader and JWSPayload the receipt already held.
        /// </summary>
        public bool SignRKSVReceiptSpecial(string specialMarker, ref RKSVReceipt rkv, out byte[] chainedBytes, out byte[] signature, byte[] aeskey, string pin, string reader)
        {
            string chainedstring;

            string[] jwssig;
            string jwssigpayload;
            string[] jwssigparts;

            string algoShort = string.Empty;

            CardOSVersion osResult = this.m_APDU.GetCardType(reader);

            try
            {
                switch (osResult)
                {
                    case CardOSVersion.GT_OS_5_0:
                        byte[] cardcert = this.m_APDU.GetCert(reader); 
                        X509Certificate2 certificate = new X509Certificate2(cardcert);
                        rkv.ZertifikatSeriennummer = certificate.SerialNumber;

                        break;

                    case CardOSVersion.GT_OS_5_3:
                        byte[] cardcert2 = this.m_APDU.GetCert(reader); 

                        X509Certificate2 certificate2 = new X509Certificate2(cardcert2);
                        rkv.ZertifikatSeriennummer = certificate2.SerialNumber;

                        break;

                    case CardOSVersion.AT_OS_4_0:

                        string certificate1;
                        this.m_APDU.GetPublicCertificateBlopATrust(reader, out certificate1);
                        X509Certificate2 certificatex = new X509Certificate2(Convert.FromBase64String(certificate1));
                        rkv.ZertifikatSeriennummer = certificatex.SerialNumber;
                        break;

                    case CardOSVersion.AT_OS_5_3:

                        X509Certificate2 cardcertifikat = new X509Certificate2( this.m_APDU.GetCertAT53(reader));
                        rkv.ZertifikatSeriennummer = cardcertifikat.SerialNumber;
                        break;

                    default:
                        chainedBytes = null;
                        signature = null;
                        return false;
                }

                if (rkv.ZertifikatSeriennummer == null || rkv.ZertifikatSeriennummer == string.Empty)
                {
                    throw new NullReferenceException();
                }
            }
            catch (Exception)
            {
                // Take serial number and algorithm from the previous receipt
                jwssig = rkv.SigVorrigerBeleg.Split('.');
                jwssigpayload = System.Text.Encoding.UTF8.GetString(Base64UrlDecode(jwssig[1]));
                jwssigparts = jwssigpayload.Split('_');
                rkv.ZertifikatSeriennummer = jwssigparts[11];
                algoShort = jwssigparts[1];
            }

            // Concatenate JWS
            this.ConcatenateFieldsSpecial(specialMarker, ref rkv, out chainedstring, aeskey, algoShort, osResult);
            chainedBytes = System.Text.Encoding.UTF8.GetBytes(chainedstring);

            // Build header and payload
            string jwsHeader = "{\"alg\":";
            jwsHeader += "\"ES256\"";
            jwsHeader += "}";

            rkv.JWSHeader = Base64UrlEncode(System.Text.Encoding.UTF8.GetBytes(jwsHeader));
            rkv.JWSPayload = Base64UrlEncode(chainedBytes);

            // Finalize
           
            chainedstring = rkv.JWSHeader + "." + rkv.JWSPayload;
            byte[] sigDereced = null;


            if (this.SignStringRKVCard(reader, System.Text.Encoding.UTF8.GetBytes(chainedstring), out sigDereced, pin))
            {
                signature = sigDereced;

                rkv.JWSSignature = Base64UrlEncode(sigDereced);

                rkv.JWSToken = rkv.JWSHeader + "." + rkv.JWSPayload + "." + rkv.JWSSignature;

                return true;
            }

            signature = null;
            return false;

        }

        /// <summary>
        /// Builds the underscore-joined receipt payload from these fields in order: prefix, cash
        /// box id, receipt number, time, five amounts with two decimals, encrypted turnover
        /// counter, certificate serial, and a short hash of the previous signature. As a side
        /// effect it writes rkv.StandUmsatzZaehlerAES. The prefix comes from Diverses per card
        /// family; only an unrecognised type gets _algoShort_, which is where the fallback's
        /// algorithm is used.
        /// </summary>
        public void ConcatenateFields(ref RKSVReceipt rkv, out string result, byte[] aeskey, string algoShort, CardOSVersion cardType)
        {
            // The turnover counter is scaled by 100 and written big-endian into 8 bytes. Example:
            // 12.34 gives 1234 = 0x04D2, so res[6] = 0x04, res[7] = 0xD2 and bytes 0 to 5 are
            // zero. A negative total fills the high bytes with 0xFF through two's complement.
            long stand = Convert.ToInt64(rkv.StandUmsatzZaehlerPlain * 100);

            byte[] res = new byte[8];
            res[7] = (byte)((stand) & 0xFF);
            res[6] = (byte)((stand >> 8) & 0xFF);
            res[5] = (byte)((stand >> 16) & 0xFF);
            res[4] = (byte)((stand >> 24) & 0xFF);
            res[3] = (byte)((stand >> 32) & 0xFF);
            res[2] = (byte)((stand >> 40) & 0xFF);
            res[1] = (byte)((stand >> 48) & 0xFF);
            res[0] = (byte)((stand >> 56) & 0xFF);


            byte[] encrypted;
            // If encryption fails, encrypted comes back null and the BlockCopy below throws
            // ArgumentNullException, which ends this method.
            EncryptAES256_CTR(res, out encrypted, aeskey, rkv.KassenIdentifikation, rkv.Belegnummer);

            byte[] encrypted8bit = new byte[8];
            Buffer.BlockCopy(encrypted, 0, encrypted8bit, 0, 8);

           

            string sigPrev = "";
            
            
            // The stored field keeps only the first 8 encrypted bytes, while the payload further
            // down encodes the whole encrypted array.
            rkv.StandUmsatzZaehlerAES = System.Convert.ToBase64String(encrypted8bit);

            

            SHA256Managed sha256 = new SHA256Managed();
            // The previous signature string is hashed with SHA-256, and the first 8 bytes are
            // Base64-encoded, which always gives 12 characters ending in one '='. A null
            // SigVorrigerBeleg throws in GetBytes.
            byte[] sigPrevHash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(rkv.SigVorrigerBeleg));
            byte[] sigPrevHashShort = new byte[8];
            Buffer.BlockCopy(sigPrevHash, 0, sigPrevHashShort, 0, sigPrevHashShort.Length);
            sigPrev = System.Convert.ToBase64String(sigPrevHashShort);
            sha256.Dispose();




            string concatenated = "";
            switch (cardType)
            {
                case CardOSVersion.AT_OS_4_0:
                    concatenated = Diverses.m_RKA_ATrust;
                    break;
                    
                case CardOSVersion.AT_OS_5_3:
                    concatenated = Diverses.m_RKA_ATrust;
                    break;

                case CardOSVersion.GT_OS_5_0:
                    concatenated = Diverses.m_RKA_GTrust;
                    break;

                case CardOSVersion.GT_OS_5_3:
                    concatenated = Diverses.m_RKA_GTrust;
                    break;

                default:
                    concatenated = "_" + algoShort + "_";
                    break;

            }

            concatenated += rkv.KassenIdentifikation + "_";
            concatenated += rkv.Belegnummer + "_";
            concatenated += ConvertDateTimeToISOTime(rkv.BelegDatumUhrzeit) + "_";

            // F2 formats with the current culture, so the decimal separator in the payload follows
            // the thread's culture.
            concatenated += rkv.BetragSatzNormal.ToString("F2") + "_";
            concatenated += rkv.BetragSatzErmaessigt1.ToString("F2") + "_";
            concatenated += rkv.BetragSatzErmaessigt2.ToString("F2") + "_";
            concatenated += rkv.BetragSatzNull.ToString("F2") + "_";
            concatenated += rkv.BetragSatzBesonders.ToString("F2") + "_";






            // Standard Base64, not Base64Url, of the full encrypted counter.
            concatenated += System.Convert.ToBase64String(encrypted) + "_";
            concatenated += rkv.ZertifikatSeriennummer + "_";
            concatenated += sigPrev;

            result = concatenated;
        }

        /// <summary>
        /// Builds the same field layout as ConcatenateFields but puts the Base64 of specialMarker's
        /// UTF-8 bytes where the encrypted counter goes. No encryption runs, and
        /// StandUmsatzZaehlerAES is left untouched. The field count stays the same, so index 11 in
        /// the previous-receipt fallback still finds the serial.
        /// </summary>
        public void ConcatenateFieldsSpecial(string specialMarker, ref RKSVReceipt rkv, out string result, byte[] aeskey, string algoShort, CardOSVersion cardType)
        {
            string sigPrev = "";

            SHA256Managed sha256 = new SHA256Managed();
            byte[] sigPrevHash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(rkv.SigVorrigerBeleg));
            byte[] sigPrevHashShort = new byte[8];
            Buffer.BlockCopy(sigPrevHash, 0, sigPrevHashShort, 0, sigPrevHashShort.Length);
            sigPrev = System.Convert.ToBase64String(sigPrevHashShort);
            sha256.Dispose();




            string concatenated = "";
            switch (cardType)
            {
                case CardOSVersion.AT_OS_4_0:
                    concatenated = Diverses.m_RKA_ATrust;
                    break;

                case CardOSVersion.AT_OS_5_3:
                    concatenated = Diverses.m_RKA_ATrust;
                    break;

                case CardOSVersion.GT_OS_5_0:
                    concatenated = Diverses.m_RKA_GTrust;
                    break;

                case CardOSVersion.GT_OS_5_3:
                    concatenated = Diverses.m_RKA_GTrust;
                    break;

                default:
                    concatenated = "_" + algoShort + "_";
                    break;

            }

            concatenated += rkv.KassenIdentifikation + "_";
            concatenated += rkv.Belegnummer + "_";
            concatenated += ConvertDateTimeToISOTime(rkv.BelegDatumUhrzeit) + "_";

            concatenated += rkv.BetragSatzNormal.ToString("F2") + "_";
            concatenated += rkv.BetragSatzErmaessigt1.ToString("F2") + "_";
            concatenated += rkv.BetragSatzErmaessigt2.ToString("F2") + "_";
            concatenated += rkv.BetragSatzNull.ToString("F2") + "_";
            concatenated += rkv.BetragSatzBesonders.ToString("F2") + "_";




            // Example: a marker "AB" (bytes 0x41 0x42) becomes "QUI=" in this field.
            concatenated += System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(specialMarker)) + "_";
            concatenated += rkv.ZertifikatSeriennummer + "_";
            concatenated += sigPrev;

            result = concatenated;
        }

        /// <summary>
        /// Loads a certificate from a file path when isFile is true, otherwise from standard
        /// Base64. It builds the chain with no revocation checks and a one-second URL retrieval
        /// timeout. It returns a JSON fragment "Zertifizierungsstellen":[...] listing each chain
        /// element as Base64 DER, starting with the certificate itself. The fragment is built even
        /// when Build fails; the bool is Build's result. On exception, chainBase64 holds the
        /// message.
        /// </summary>
        public static bool GetCertificateChain(string certificate, out string chainBase64, bool isFile = true)
        {
            if (certificate == null)
            {
                chainBase64 = null;
                return false;
            }

            try
            {
                X509Certificate2 cert;

                if (isFile)
                {
                    cert = new X509Certificate2(certificate);
                }
                else
                {
                    cert = new X509Certificate2(System.Convert.FromBase64String(certificate));

                }

                X509Chain chain = new X509Chain();

                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 1);
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                bool ret = chain.Build(cert);

                // Build and return, delimited by ;
                string cc = "\"Zertifizierungsstellen\":[";

                foreach (X509ChainElement el in chain.ChainElements)
                {
                    cc += "\"" + System.Convert.ToBase64String(el.Certificate.GetRawCertData()) + "\",\r\n";
                }

                // Each element ends with a quote, comma, CR and LF; cutting 3 characters leaves
                // the last closing quote before the final line break and bracket are appended.
                cc = cc.Substring(0, cc.Length - 3);
                cc += "\r\n";
                cc += "]";

                chainBase64 = cc;

                return ret;
            }
            catch (Exception e)
            {
                chainBase64 = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds the same fragment shape as GetCertificateChain from two certificates read off the
        /// card by separate APDU calls, part 1 then part 2, with no chain building or validation.
        /// Returns true whenever both reads succeed; an exception puts its message into
        /// chainBase64.
        /// </summary>
        public bool GetCertificateChainOffline_GT53(string readerName, out string chainBase64)
        {
            try
            {

                // Build and return, delimited by ;
                string cc = "\"Zertifizierungsstellen\":[";


                byte[] retrieve_1 = this.m_APDU.GetCertChainApduPart1(readerName);
                byte[] retrieve_2 = this.m_APDU.GetCertChainApduPart2(readerName);
                

                    

                        cc += "\"" + System.Convert.ToBase64String(retrieve_1) + "\",\r\n";
                        cc += "\"" + System.Convert.ToBase64String( retrieve_2) + "\",\r\n";

                   
                


                cc = cc.Substring(0, cc.Length - 3);
                cc += "\r\n";
                cc += "]";

                chainBase64 = cc;

                return true;
            }
            catch (Exception e)
            {
                chainBase64 = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Signs input with the card's key, choosing the path by card type. AT_OS_4_0 goes through
        /// SignDataAtrust, and both GT types go through SignData with the OS version passed on.
        /// AT_OS_5_3 goes through an ATrust session that is given the SHA-256 digest of input
        /// rather than input itself. Any exception or unknown type yields false and a null result,
        /// which SignRKSVReceipt reports as a signing failure.
        /// </summary>
        public bool SignStringRKVCard(string readerName, byte[] input, out byte[] result, string pin)
        {
            try
            {


                CardOSVersion osResult = this.m_APDU.GetCardType(readerName);

                

                switch (osResult)
                {
                    case CardOSVersion.AT_OS_4_0:
                        if (this.m_APDU.SignDataAtrust(readerName, input, out result, pin))
                        {
                            return true;
                        }
                        else
                        {
                            result = null;
                            return false;
                        }

                    case CardOSVersion.AT_OS_5_3:
                        try
                        {
                            ATrust aTrustObj = new ATrust();
                    
                            // Hash the Input
                            SHA256 sha = new SHA256Managed();

                            // Only this branch hashes here; the other branches hand the unhashed
                            // input to APDUMaster.
                            byte[] shaInput = sha.ComputeHash(input);

                            aTrustObj.Connect(readerName);
                            result = aTrustObj.sign(pin, shaInput);
                            aTrustObj.Disconenct();

                            return true;
                        }
                        catch (Exception e)
                        {
                            result = null;
                            return false;
                        }
                        
                    case CardOSVersion.GT_OS_5_0:


                        if (this.m_APDU.SignData(readerName, input, out result, pin, osResult))
                        {
                            return true;
                        }
                        else
                        {
                            result = null;
                            return false;
                        }

                    case CardOSVersion.GT_OS_5_3:
                        if (this.m_APDU.SignData(readerName, input, out result, pin, osResult))
                        {
                            return true;
                        }
                        else
                        {
                            result = null;
                            return false;
                        }

                    default:
                        result = null;
                        return false;
                }
            }
            catch (Exception e)
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Exports the cash box's receipts whose ReDatum lies within von and bis, both ends
        /// inclusive, as one JSON group. The group holds the certificate of the card linked to the
        /// cash box, its stored chain fragment and the compact tokens. Lookups use First, so a cash
        /// box or card missing from the store throws InvalidOperationException to the caller, as
        /// nothing here catches it.
        /// </summary>
        public string ExportRechnungen(RKSVCashBox cashbox, DateTime von, DateTime bis)
        {
            string export = "";
            // Get certificate
            var rechnungenCashbox = this.m_database.GetReceipts(cashbox.KIVNR);
            var cards = this.m_database.GetCards();
            var cashboxes = m_database.GetCashBoxes(cashbox.CompanyIVNR);
            var kassenRow = cashboxes.First(x => x.KIVNR == cashbox.KIVNR);

            var cardRow = cards.First(x => x.CAIVNR == kassenRow.CardIVNR);
            var cert = cardRow.CardPublicBlob;
            var chain = cardRow.CertCompleteChain;

            export = "{ \"Belege-Gruppe\": [{\"Signaturzertifikat\":\"";

            export += cert + "\",\r\n";
            // chain is inserted as is, so it has to be a key-value fragment like the one
            // GetCertificateChain returns for the output to stay valid JSON.
            export += chain + ",\r\n";

            export += "\"Belege-kompakt\": [\r\n";

            var receiptsInPeriod = rechnungenCashbox.Where(x => x.ReDatum >= von && x.ReDatum <= bis);

            foreach (var re in receiptsInPeriod)
            {
                export += "\"" + re.JWSToken + "\",\r\n";
            }

            // Trimming in this order removes the last entry's comma and line break. With no
            // receipts, it removes the line break after the opening bracket, giving an empty
            // array.
            export = export.TrimEnd('\n');
            export = export.TrimEnd('\r');
            export = export.TrimEnd(',');
            export += "]}]}";

            return export;
        }

        /// <summary>
        /// Builds the same JSON group as ExportRechnungen from caller-supplied values, writing
        /// tokens in array order without checks. A null array throws inside the try, so export then
        /// holds the exception message and the result is false.
        /// </summary>
        public bool ExportJWS(string certificate, string certificateChain, string[] jwsCompactReceipts, ref string export)
        {
            try
            {
                export = "";
                export = "{ \"Belege-Gruppe\": [{\"Signaturzertifikat\":\"";

                export += certificate + "\",\r\n";
                export += certificateChain + ",\r\n";

                export += "\"Belege-kompakt\": [\r\n";

                foreach (string jws in jwsCompactReceipts)
                {
                    export += "\"" + jws + "\",\r\n";
                }

                export = export.TrimEnd('\n');
                export = export.TrimEnd('\r');
                export = export.TrimEnd(',');
                export += "]}]}";

                return true;
            }
            catch (Exception e)
            {
                export = e.Message;
                return false;
            }

        }


        /// <summary>
        /// Checks a compact token by rebuilding the signing input header.payload from its first two
        /// parts. That input, the Base64Url-decoded signature and the certificate go to
        /// m_APDU.VerifySignature. Valid gives OK and invalid gives code 240. Any exception, such
        /// as a token with fewer than three parts, gives code 1.
        /// </summary>
        public RetVal VerifyJWS(string JWSCompact, string certificate)
        {
            try
            {
                string[] jwsSplitup = JWSCompact.Split('.');

                string jwsHeader = jwsSplitup[0];
                string jwsPayload = jwsSplitup[1];
                string jwsSig = jwsSplitup[2];
                string jwsRecover = jwsHeader + "." + jwsPayload;

                byte[] sigDecoded = Base64UrlDecode(jwsSig);

                if (m_APDU.VerifySignature(System.Text.Encoding.UTF8.GetBytes(jwsRecover), sigDecoded, certificate, false))
                {
                    return RetVal.OK("Signature is valid");
                }
                else
                {
                    return RetVal.Error("Signature is invalid", 240);
                }
                
            }
            catch (Exception e)
            {
                return RetVal.Error(e.Message, 1);
            }
        }

        public RetVal VerifyReceiptJWS(DBUserCredentials credencials, string JWSStringCurrent, long cardID)
        {

            try
            {
 
                return RetVal.OK();           
            }
            catch (Exception e)
            {
                return RetVal.Error(e.Message, 1);
            }


        }



    }
    
}
