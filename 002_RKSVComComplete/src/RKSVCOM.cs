/*
 * Implements the COM-visible receipt signing component: it checks a license once at construction,
 * talks to card readers through one APDU helper, and hands signing, QR and OCR-A rendering,
 * verification and export to RKSVLight. The license result lives in m_licensed and gates only the
 * three signing methods; reader, certificate, verification and export calls work without it. Most
 * methods build a fresh RKSVLight per call, while GetQrCodeString and DecryptAES256_CTR use the
 * instance in m_RKSVLight, which the two presence checks replace. Failures mostly become false,
 * empty or message results; methods without a try block, such as VerifyPin, VerifyJWS and
 * GetVersion, let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RKSV.Light.APDU;
using RKSV.Light.Shared;
using RKSV.Light.Common;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using RKSV.Light;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;

namespace RKSVComComplete
{
    [ProgId("RKSVComComplete"),
    Guid("9A79D6C4-A084-4D27-9D0D-AAE7703571B0"),
    ComVisible(true),
    ClassInterface(ClassInterfaceType.AutoDual)]
    public class RKSVCOM : IRKSVCom
    {
        /// <summary>
        /// Written only in the constructor; stays false unless the license file verifies and, on a
        /// terminal server, the process count check also passes.
        /// </summary>
        bool m_licensed;
        /// <summary>
        /// Decides in the constructor whether the license is also checked against the number of
        /// running processes.
        /// </summary>
        bool m_isTerminalServer;

        /// <summary>
        /// Amounts are read in the current culture without group separators, so a separator other
        /// than the culture's decimal separator is refused instead of being dropped.
        /// </summary>
        const NumberStyles AmountStyle = NumberStyles.Number & ~NumberStyles.AllowThousands;

        /// <summary>
        /// Shared instance used by GetQrCodeString and DecryptAES256_CTR; IsCardReaderPresent and
        /// IsCardNumberPresent replace it with a new one.
        /// </summary>
        RKSV.Light.RKSVLight m_RKSVLight = new RKSV.Light.RKSVLight();
        /// <summary>
        /// Single APDU channel used for reader enumeration, card type, PIN, serial number and
        /// certificate chain queries.
        /// </summary>
        RKSV.Light.APDU.APDUMaster m_APDU = new RKSV.Light.APDU.APDUMaster();
        RKSVLicense m_license = new RKSVLicense();
        uint m_maxTerminalServerSessions = 1;

        /// <summary>
        /// Runs once per COM object, so the license state is fixed for the object's lifetime; a
        /// changed license file takes effect only for new instances.
        /// </summary>
        public RKSVCOM()
        {
            // Check if Terminal Server session
            m_isTerminalServer = SystemInformation.TerminalServerSession;

            // Load license
            var caseInsensitiveDictionary = new Dictionary<string, string>();
            var caseInsensitiveDictionaryCert = new Dictionary<string, string>();

            // The license file is looked up in the folder named by this App Paths registry value.
            // Registry.GetValue returns the default "none" when the value is missing and null when
            // the key is missing, giving the paths "none\license.lic" or "\license.lic".
            object retVal = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\LORVAREN Consulting", "Path", "none");
            string path = (string)retVal;

            // If no Terminal-Server, verify license without license count
            if (!m_isTerminalServer)
            {
                // On a normal session the file verification alone decides m_licensed.
                m_licensed = m_license.VerifyFromFile(@path + "\\license.lic", out caseInsensitiveDictionaryCert, out caseInsensitiveDictionary);
                return;
            }

            // Get process number from own process
            var currentProcess = Process.GetCurrentProcess();
            // Counts every running process with the same executable name as this one, this process
            // included; with three instances of the host open the count is 3.
            var processes = Process.GetProcessesByName(currentProcess.ProcessName);
            var processCountOwn = processes.Count(); 

            // Verify license with consideration of process count
            if (m_license.VerifyFromFile(@path + "\\license.lic", out caseInsensitiveDictionaryCert, out caseInsensitiveDictionary))
            {
                // The count check runs only after the file verifies; if the file fails, m_licensed
                // keeps its default false.
                m_licensed = m_license.VerifyLicenseCount(@path + "\\license.lic", processCountOwn);
            }
        }

        /// <summary>
        /// Invoked by regasm during registration with the full class key path, starting with the
        /// HKEY_CLASSES_ROOT hive name.
        /// </summary>
        [ComRegisterFunction]
        public static void DllRegisterServer(string key)
        {
            var builder = new StringBuilder(key);
            // Registry.ClassesRoot.OpenSubKey expects a path relative to the hive, so the hive
            // prefix is stripped first.
            builder.Replace(@"HKEY_CLASSES_ROOT\", "");

            RegistryKey k = Registry.ClassesRoot.OpenSubKey(builder.ToString(), true);
            // An empty Control subkey marks the class as an ActiveX control for hosts that list
            // controls.
            RegistryKey ctrl = k.CreateSubKey("Control");
            ctrl.Close();

            RegistryKey inprocServer32 = k.OpenSubKey("InprocServer32", true);
            // CodeBase lets COM load the assembly from its file location when it is not in the
            // global assembly cache.
            inprocServer32.SetValue("CodeBase", Assembly.GetExecutingAssembly().CodeBase);
            inprocServer32.Close();

            k.Close();
        }

        [ComUnregisterFunction]
        public static void DllUnregisterServer(string key)
        {
            var builder = new StringBuilder(key);
            builder.Replace(@"HKEY_CLASSES_ROOT\", "");

            RegistryKey k = Registry.ClassesRoot.OpenSubKey(builder.ToString(), true);

            // Unregistration can run after the class key is already gone; returning early avoids
            // dereferencing a null key.
            if (k == null)
                return;

            // Passing false suppresses the exception when the Control subkey does not exist.
            k.DeleteSubKey("Control", false);

            RegistryKey inprocServer32 = k.OpenSubKey("InprocServer32", true);
            inprocServer32.DeleteValue("CodeBase", false);
            inprocServer32.Close();

            k.Close();
        }

        /// <summary>
        /// Berechnet den SHA-256-Hash des Initialwerts
        /// und wandelt das Ergebnis in eine Base64-Zeichenkette
        /// </summary>
        /// <param name="initialvalue">Ausgangs-Initialwert von mindestens 16 Zeichen Länge</param>
        /// <param name="result">Der errechnete, Base64-codierte AES-256-Schlüssel</param>
        /// <param name="errorMessage">Die Fehlermeldung, falls die Funktion false zurückgibt</param>
        /// <returns o="result">AES-256 Key</returns>
        public bool GenerateAes256Key(string initialvalue, ref string result, ref string errorMessage)
        {
            try
            {
                // Length counts UTF-16 characters, not bytes, so a 15-character value is refused
                // and a 16-character one passes. A null initialvalue throws here and its message
                // lands in errorMessage.
                if (initialvalue.Length < 16)
                {
                    errorMessage = "The length of the initial value must be at least 16.";
                    return false;
                }
                // The UTF-8 bytes of the text are hashed, so the same initial value yields the
                // same key on every machine.
                byte[] plainTextBytes = UTF8Encoding.UTF8.GetBytes(initialvalue);
                SHA256Managed hashstring = new SHA256Managed();
                // SHA-256 output is 32 bytes whatever the input length, matching the key size
                // SignReceipt checks.
                byte[] hash = hashstring.ComputeHash(plainTextBytes);
                if (hash.Length != 32)
                {
                    errorMessage = "Key has bad length.";
                    return false;
                }
                // 32 bytes encode to 44 Base64 characters ending in one '=' (ten full 3-byte
                // groups plus one of 2 bytes); result is left untouched on every failure path.
                result = Convert.ToBase64String(hash);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }


        /// <summary>
        /// Wandelt eine JWS Kompaktdarstellung in Bytes um und hängt die signierten Bytes per "_" getrennt an
        /// </summary>
        /// <param name="jwsCompact">Input: JWS-Kompaktdarstellung</param>
        /// <param name="text">Output: JWS-Bytes-Sting separiert</param>
        /// <param name="errorMessage">Output: Fehlermeldung</param>
        public bool ConvertJWSCompactToText(string jwsCompact, ref string text, ref string errorMessage)
        {
            try
            {
                // JWS-Kompakt-Array erstellen
                string[] jwsSplit = jwsCompact.Split(new string[] { "." }, StringSplitOptions.None);

                // Daten extrahieren
                var decoded = Encoding.UTF8.GetString(RKSVLight.Base64UrlDecode(jwsSplit[1]));

                // Extrahierte Daten mit Signatur per "_" trennen
                var signature = Convert.ToBase64String(RKSVLight.Base64UrlDecode(jwsSplit[2]));
                // The payload stays as text while the signature is re-encoded from Base64URL to
                // standard Base64: payload "R1_x" with signature "ab-_" gives "R1_x_ab+/".
                // Standard Base64 has no underscore, so the last '_' is always the separator even
                // if the payload contains some.
                text = decoded + "_" + signature;
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }


        /// <summary>
        /// Verifies a card pin without requiring any cryptographic key in specific card reader. 
        /// Readers may not have a lock active or must have a timeout preventing them from locking 
        /// when doing authenticate requests. 
        /// </summary>
        /// <param name="readerName">Name of the card reader.</param>
        /// <param name="pin">Pin to verify.</param>
        /// <returns>True on success.</returns>
        public bool VerifyPin(string readerName, string pin)
        {
            // The card OS type picks the PIN routine; both GT versions share one routine that also
            // receives the type.
            var cardOSType = m_APDU.GetCardType(readerName);

            switch (cardOSType)
            {
                case CardOSVersion.AT_OS_4_0:
                    return m_APDU.VerifyPinAT40(readerName, pin);
                case CardOSVersion.AT_OS_5_3:
                    return m_APDU.VerifyPinAT(readerName, pin);
                case CardOSVersion.GT_OS_5_0:
                case CardOSVersion.GT_OS_5_3:
                    return m_APDU.VerifyPinGT(readerName, pin, cardOSType);
            }
            // Any other card type, including an unrecognized card, yields false without calling a
            // verify routine.
            return false;
        }

        /// <summary>
        /// Save image as whatever image format you want.
        /// </summary>
        /// <param name="base64image">as Base64 pure string</param>
        /// <param name="path">path including the extension</param>
        /// <param name="mimetype">"image/bmp" for saving as a bmp, or "image/jpeg", "image/png", "image/gif", "image/mbmp"</param>
        public bool SaveImageToFile(string base64image, string path, string mimetype)
        {
            try
            {
                using MemoryStream ms = new MemoryStream(Convert.FromBase64String(base64image));
                using var bit = new Bitmap(ms);

                // save as whatever image type you like
                switch (mimetype)
                {
                    case "image/bmp":
                    case "mime/bmp":
                        bit.Save(path, ImageFormat.Bmp);
                        break;
                    case "image/jpeg":
                    case "mime/jpeg":
                        bit.Save(path, ImageFormat.Jpeg);
                        break;
                    case "image/png":
                    case "mime/png":
                        bit.Save(path, ImageFormat.Png);
                        break;
                    case "image/gif":
                    case "mime/gif":
                        bit.Save(path, ImageFormat.Gif);
                        break;
                    case "image/mbmp":
                    case "mime/mbmp":
                        // The mbmp variants convert to a 1-bit bitmap first and still save in BMP
                        // format; the converted copy is disposed right after saving.
                        using (Bitmap monochrome = MonochromeBitmap.ConvertTo1Bit(bit))
                            monochrome.Save(path, ImageFormat.Bmp);
                        break;
                    default:
                        // An unknown mimetype returns false without writing a file, but only after
                        // the Base64 has been decoded into a bitmap.
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Invalid Base64, undecodable image data and write errors such as a missing folder
                // all end here as false.
                return false;
            }
        }

        /// <summary>
        /// Prüft ob ein Kartenleser vorhanden ist
        /// </summary>
        /// <param name="readername">Name des Kartenlesers</param>
        public bool IsCardReaderPresent(string readername)
        {
            try
            {
                // Replacing the shared instance here also affects later GetQrCodeString and
                // DecryptAES256_CTR calls.
                m_RKSVLight = new RKSV.Light.RKSVLight();

                var reader = this.GetCardReaders();
                // First throws InvalidOperationException when no reader name matches exactly and
                // case-sensitively; the catch below turns that into false.
                string readerFound = reader.First(x => x == readername);

                // An empty readername can only match a reader with an empty name, and then the
                // length test still yields false.
                if (readerFound != null && readerFound.Length > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Prüft ob die Kartennummer vorhanden ist
        /// </summary>
        /// <param name="cardnumber">Kartennummer</param>
        public bool IsCardNumberPresent(string cardnumber)
        {
            try
            {
                m_RKSVLight = new RKSV.Light.RKSVLight();

                var reader = this.GetCardReaders();
                // Readers are queried in order and the first card whose serial matches returns
                // true. GetCardInReader returns string.Empty for a reader without a readable card,
                // so an empty cardnumber matches such a reader.
                foreach (string x in reader)
                {
                    var cardInReader = GetCardInReader(x);

                    if (cardInReader == cardnumber)
                        return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Ermittelt alle Kartenleser
        /// </summary>
        /// <returns>Array mit Namen der Kartenleser</returns>
        public string[] GetCardReaders()
        {
            try
            {
                string[] readers = new string[] { };
                // Failure paths return an empty array rather than null, unlike GetReadersReturned.
                if (m_APDU.GetReaders(out readers))
                {
                    return readers;
                }
                else
                {
                    return new string[] { };
                }
            }
            catch (Exception ex)
            {
                return new string[] { };
            }
        }

        /// <summary>
        /// Ermittelt die Kartennummer aus dem Kartenleser
        /// </summary>
        /// <param name="reader">Name des Kartenlesers</param>
        /// <returns>Kartennummer</returns>
        public string GetCardInReader(string reader)
        {
            try
            {
                string cardnumber;
                // GetSerialNumber is tried first and GetSerialNumberATrust only as a fallback, so
                // a card answering the first query never reaches the second.
                if (m_APDU.GetSerialNumber(reader, out cardnumber))
                {
                    return cardnumber;
                }
                if (m_APDU.GetSerialNumberATrust(reader, out cardnumber))
                {
                    return cardnumber;
                }
                // An empty string means neither query succeeded; an exception produces the same
                // result.
                return string.Empty;
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Ermittelt das Enduser-Zertifikat der Partner-Karte
        /// </summary>
        public bool GetCardCertificate(string readerName, ref string certificateBase64, ref string certificateChainBase64)
        {
            try
            {
                // A new RKSVLight is used here, so the shared m_RKSVLight is not involved in the
                // card read.
                var rksv = new RKSVLight();

                string cardCertificateBase64;
                string cardCertificateChain;
                var getCertResult = rksv.GetCardCertificate(readerName, out cardCertificateBase64,
                                                                out cardCertificateChain);

                if (getCertResult.Passed == true)
                {
                    certificateBase64 = cardCertificateBase64;

                    // When the card returns a null or empty chain, RKSVLight.GetCertificateChain
                    // derives one from the end-user certificate.
                    if (cardCertificateChain == null || cardCertificateChain == string.Empty)
                    {
                        RKSVLight.GetCertificateChain(cardCertificateBase64, out cardCertificateChain, false);
                    }

                    certificateBase64 = cardCertificateBase64;
                    certificateChainBase64 = cardCertificateChain;

                    return true;
                }
                else
                {
                    // On failure certificateChainBase64 keeps the caller's value and
                    // certificateBase64 receives whatever the card read returned.
                    certificateBase64 = cardCertificateBase64;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // On an exception the certificate output carries the exception message, so callers
                // must check the return value before treating certificateBase64 as a certificate.
                certificateBase64 = ex.Message;
                return false;
            }

        }

        /// <summary>
        /// Ermittelt den QR-Code
        /// </summary>
        public bool GetQrCodeString(string jwsInput, out string qrOutput)
        {
            // Not declared on IRKSVCom, but AutoDual exposes every public method through the class
            // interface; it uses the shared m_RKSVLight and has no try block.
            var qrResult = m_RKSVLight.GetQrCodeString(jwsInput, out qrOutput);

            return qrResult.Passed;
        }

        /// <summary>
        /// Builds an RKSVReceipt from the string arguments and signs it with the card in
        /// sReaderName, returning the compact JWS plus QR and OCR-A images as Base64. Steps run in
        /// a fixed order: license, output reset, amount and date parsing, AES key check, signing;
        /// the first failing step returns false with its reason in sAntwort.
        /// </summary>
        public bool SignReceipt(string sKassenID, string sReaderName, string sCardPIN, string sReNummer,
                                string sReBelegDatumUhrzeit, string sReBetragSatzNormal,
                                string sReBetragSatzErmaessigt1, string sReBetragSatzErmaessigt2,
                                string sReBetragSatzBesonders, string sReBetragSatzNull, string sReStandUmsatzzaehler,
                                string sReSigVorigerBeleg, string sAesKey,
                                ref string sJWSCompactresult, ref string sQRImageBase64, ref string sOCRAImageBase64, ref string sAntwort)
        {
            try
            {
                // The license check precedes the output reset, so on an invalid license the JWS
                // and image ref arguments keep whatever the caller passed in.
                if (!m_licensed)
                {
                    sAntwort = "Invalid license.";
                    return false;
                }

                var rksvLight = new RKSVLight();

                var receipt = new RKSVReceipt();

                // Init outputs
                sJWSCompactresult = "";
                sQRImageBase64 = "";
                sOCRAImageBase64 = "";

                //Parse Nummernfelder
                decimal decBetragSatzNormal;
                // "12,50" reads as 12.50 on a German-language system; "12.50" is refused there.
                if (!decimal.TryParse(sReBetragSatzNormal, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzNormal))
                {
                    sAntwort = "ReBetragSatzNormal fehlgeschlagen!";
                    return false;
                }

                decimal decBetragSatzErmaessigt1;
                if (!decimal.TryParse(sReBetragSatzErmaessigt1, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzErmaessigt1))
                {
                    sAntwort = "ReBetragSatzErmaessigt1 fehlgeschlagen!";
                    return false;
                }

                decimal decBetragSatzErmaessigt2;
                if (!decimal.TryParse(sReBetragSatzErmaessigt2, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzErmaessigt2))
                {
                    sAntwort = "ReBetragSatzErmaessigt2 fehlgeschlagen!";
                    return false;
                }

                decimal decBetragSatzBesonders;
                if (!decimal.TryParse(sReBetragSatzBesonders, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzBesonders))
                {
                    sAntwort = "ReBetragSatzBesonders fehlgeschlagen!";
                    return false;
                }

                decimal decBetragSatzNull;
                if (!decimal.TryParse(sReBetragSatzNull, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzNull))
                {
                    sAntwort = "ReBetragSatzNull fehlgeschlagen!";
                    return false;
                }

                decimal decStandUmsatzzaehler;
                // The turnover counter follows the same amount rules, e.g. "1234,56" in a culture
                // with a decimal comma; only SignReceipt sets it on the receipt.
                if (!decimal.TryParse(sReStandUmsatzzaehler, AmountStyle, CultureInfo.CurrentCulture, out decStandUmsatzzaehler))
                {
                    sAntwort = "ReStandUmsatzzaehler fehlgeschlagen!";
                    return false;
                }

                DateTime datBelegDatumUhrzeit;
                // DateTime.TryParse also uses the current culture, so the accepted day and month
                // order depends on the machine's regional settings.
                if (!DateTime.TryParse(sReBelegDatumUhrzeit, out datBelegDatumUhrzeit))
                {
                    sAntwort = "ReBelegDatumUhrzeit fehlgeschlagen!";
                    return false;
                }

                receipt.KassenIdentifikation = sKassenID;

                receipt.Belegnummer = sReNummer;

                receipt.BetragSatzNormal = decBetragSatzNormal;
                receipt.BetragSatzErmaessigt1 = decBetragSatzErmaessigt1;
                receipt.BetragSatzErmaessigt2 = decBetragSatzErmaessigt2;
                receipt.BetragSatzBesonders = decBetragSatzBesonders;
                receipt.BetragSatzNull = decBetragSatzNull;

                receipt.StandUmsatzZaehlerPlain = decStandUmsatzzaehler;
                receipt.SigVorrigerBeleg = sReSigVorigerBeleg;
                receipt.BelegDatumUhrzeit = datBelegDatumUhrzeit;

                RKSVReceiptOutput output;

                // Invalid Base64 throws FormatException, caught below; a valid string must decode
                // to exactly 32 bytes, as the 44-character output of GenerateAes256Key does.
                byte[] aesKey = Convert.FromBase64String(sAesKey);
                if (aesKey.Length != 32)
                {
                    sAntwort = "Der AES-Key hat eine falsche Länge!";
                    return false;
                }

                RetVal result = rksvLight.SignReceipt(receipt, out output, aesKey, sReaderName, sCardPIN, sReaderName);

                // On a signing failure the JWS and QR output are still passed back, but the OCR-A
                // image stays empty.
                if (!result.Passed)
                {
                    sJWSCompactresult = output.JWSToken;
                    sQRImageBase64 = output.QROutput;
                    sAntwort = result.Status;
                    return false;
                }

                sJWSCompactresult = output.JWSToken;
                sQRImageBase64 = output.QROutput;
                sOCRAImageBase64 = output.OCRAOutput;

                return true;
            }
            catch (Exception ex)
            {
                // An exception clears both images and puts its message in sAntwort;
                // sJWSCompactresult is not reset here.
                sAntwort = ex.Message;
                sQRImageBase64 = "";
                sOCRAImageBase64 = "";
                return false;
            }
        }

        /// <summary>
        /// Signiert den Stornobeleg
        /// </summary>
        public bool SignStornoReceipt(string sKassenID, string sReaderName, string sCardPIN, string sReNummer,
                                        string sReBelegDatumUhrzeit, string sReBetragSatzNormal,
                                        string sReBetragSatzErmaessigt1, string sReBetragSatzErmaessigt2,
                                        string sReBetragSatzBesonders, string sReBetragSatzNull,
                                        string sReSigVorigerBeleg,
                                        ref string sJWSCompactresult, ref string sQRImageBase64, ref string sOCRAImageBase64, ref string sAntwort)
        {
            try
            {
                // As in SignReceipt, the license check runs before the ref outputs are reset.
                if (!m_licensed)
                {
                    sAntwort = "Invalid license.";
                    return false;
                }

                var rksvLight = new RKSVLight();

                var receipt = new RKSVReceipt();

                // Init outputs
                sJWSCompactresult = "";
                sQRImageBase64 = "";
                sOCRAImageBase64 = "";

                //Parse Nummernfelder
                decimal decBetragSatzNormal;
                // Amounts and the date are parsed exactly as in SignReceipt, with the same
                // field-named messages on failure.
                if (!decimal.TryParse(sReBetragSatzNormal, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzNormal))
                {
                    sAntwort = "ReBetragSatzNormal fehlgeschlagen!";
                    return false;
                }

                decimal decBetragSatzErmaessigt1;
                if (!decimal.TryParse(sReBetragSatzErmaessigt1, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzErmaessigt1))
                {
                    sAntwort = "ReBetragSatzErmaessigt1 fehlgeschlagen!";
                    return false;
                }

                decimal decBetragSatzErmaessigt2;
                if (!decimal.TryParse(sReBetragSatzErmaessigt2, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzErmaessigt2))
                {
                    sAntwort = "ReBetragSatzErmaessigt2 fehlgeschlagen!";
                    return false;
                }

                decimal decBetragSatzBesonders;
                if (!decimal.TryParse(sReBetragSatzBesonders, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzBesonders))
                {
                    sAntwort = "ReBetragSatzBesonders fehlgeschlagen!";
                    return false;
                }

                decimal decBetragSatzNull;
                if (!decimal.TryParse(sReBetragSatzNull, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzNull))
                {
                    sAntwort = "ReBetragSatzNull fehlgeschlagen!";
                    return false;
                }

                DateTime datBelegDatumUhrzeit;
                if (!DateTime.TryParse(sReBelegDatumUhrzeit, out datBelegDatumUhrzeit))
                {
                    sAntwort = "ReBelegDatumUhrzeit fehlgeschlagen!";
                    return false;
                }

                receipt.KassenIdentifikation = sKassenID;

                receipt.Belegnummer = sReNummer;

                receipt.BetragSatzNormal = decBetragSatzNormal;
                receipt.BetragSatzErmaessigt1 = decBetragSatzErmaessigt1;
                receipt.BetragSatzErmaessigt2 = decBetragSatzErmaessigt2;
                receipt.BetragSatzBesonders = decBetragSatzBesonders;
                receipt.BetragSatzNull = decBetragSatzNull;

                receipt.SigVorrigerBeleg = sReSigVorigerBeleg;
                receipt.BelegDatumUhrzeit = datBelegDatumUhrzeit;

                // No turnover counter or AES key is taken: StandUmsatzZaehlerPlain stays at its
                // default and SignReceiptSpecial receives a newly allocated 32-byte array.
                RKSVReceiptOutput output;

                // STORNO case
                var result = rksvLight.SignReceiptSpecial("STO", receipt,
                                                                out output, new byte[32], sReaderName, sCardPIN);

                // Failure and exception handling match SignReceipt: JWS and QR are passed back,
                // OCR-A stays empty.
                if (!result.Passed)
                {
                    sJWSCompactresult = output.JWSToken;
                    sQRImageBase64 = output.QROutput;
                    sAntwort = result.Status;
                    return false;
                }

                sJWSCompactresult = output.JWSToken;
                sQRImageBase64 = output.QROutput;
                sOCRAImageBase64 = output.OCRAOutput;

                return true;
            }
            catch (Exception ex)
            {
                sAntwort = ex.Message;
                sQRImageBase64 = "";
                sOCRAImageBase64 = "";
                return false;
            }
        }

        /// <summary>
        /// Signiert den Schulungsbeleg
        /// </summary>
        public bool SignTrainReceipt(string sKassenID, string sReaderName, string sCardPIN, string sReNummer,
                                        string sReBelegDatumUhrzeit, string sReBetragSatzNormal,
                                        string sReBetragSatzErmaessigt1, string sReBetragSatzErmaessigt2,
                                        string sReBetragSatzBesonders, string sReBetragSatzNull, string sReSigVorigerBeleg,
                                        ref string sJWSCompactresult, ref string sQRImageBase64, ref string sOCRAImageBase64, ref string sAntwort)
        {
            try
            {
                // Same flow as SignStornoReceipt; only the type code passed to SignReceiptSpecial
                // differs.
                if (!m_licensed)
                {
                    sAntwort = "Invalid license.";
                    return false;
                }

                var rksvLight = new RKSVLight();

                var receipt = new RKSVReceipt();

                // Init outputs
                sJWSCompactresult = "";
                sQRImageBase64 = "";
                sOCRAImageBase64 = "";

                //Parse Nummernfelder
                decimal decBetragSatzNormal;
                if (!decimal.TryParse(sReBetragSatzNormal, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzNormal))
                {
                    sAntwort = "ReBetragSatzNormal fehlgeschlagen!";
                    return false;
                }

                decimal decBetragSatzErmaessigt1;
                if (!decimal.TryParse(sReBetragSatzErmaessigt1, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzErmaessigt1))
                {
                    sAntwort = "ReBetragSatzErmaessigt1 fehlgeschlagen!";
                    return false;
                }

                decimal decBetragSatzErmaessigt2;
                if (!decimal.TryParse(sReBetragSatzErmaessigt2, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzErmaessigt2))
                {
                    sAntwort = "ReBetragSatzErmaessigt2 fehlgeschlagen!";
                    return false;
                }

                decimal decBetragSatzBesonders;
                if (!decimal.TryParse(sReBetragSatzBesonders, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzBesonders))
                {
                    sAntwort = "ReBetragSatzBesonders fehlgeschlagen!";
                    return false;
                }

                decimal decBetragSatzNull;
                if (!decimal.TryParse(sReBetragSatzNull, AmountStyle, CultureInfo.CurrentCulture, out decBetragSatzNull))
                {
                    sAntwort = "ReBetragSatzNull fehlgeschlagen!";
                    return false;
                }

                DateTime datBelegDatumUhrzeit;
                if (!DateTime.TryParse(sReBelegDatumUhrzeit, out datBelegDatumUhrzeit))
                {
                    sAntwort = "ReBelegDatumUhrzeit fehlgeschlagen!";
                    return false;
                }

                receipt.KassenIdentifikation = sKassenID;

                receipt.Belegnummer = sReNummer;

                receipt.BetragSatzNormal = decBetragSatzNormal;
                receipt.BetragSatzErmaessigt1 = decBetragSatzErmaessigt1;
                receipt.BetragSatzErmaessigt2 = decBetragSatzErmaessigt2;
                receipt.BetragSatzBesonders = decBetragSatzBesonders;
                receipt.BetragSatzNull = decBetragSatzNull;

                receipt.SigVorrigerBeleg = sReSigVorigerBeleg;
                receipt.BelegDatumUhrzeit = datBelegDatumUhrzeit;

                RKSVReceiptOutput output;

                // TRAIN case
                var result = rksvLight.SignReceiptSpecial("TRA", receipt,
                                                                out output, new byte[32], sReaderName, sCardPIN);

                if (!result.Passed)
                {
                    sJWSCompactresult = output.JWSToken;
                    sQRImageBase64 = output.QROutput;
                    sAntwort = result.Status;
                    return false;
                }

                sJWSCompactresult = output.JWSToken;
                sQRImageBase64 = output.QROutput;
                sOCRAImageBase64 = output.OCRAOutput;

                return true;
            }
            catch (Exception ex)
            {
                sAntwort = ex.Message;
                sQRImageBase64 = "";
                sOCRAImageBase64 = "";
                return false;
            }
        }

        /// <summary>
        /// Schreibt die Base64 codierten Images aus einem JWS
        /// </summary>
        /// <param name="jws">JWS-Kompaktdarstellung</param>
        /// <param name="qrCode">Base64-codiertes QR-Code-Image</param>
        /// <param name="ocraCode">Base64-codiertes OCR-A-Image</param>
        public bool RKSVJwsToImage(string jws, ref string qrCode, ref string ocraCode)
        {
            try
            {
                var rksvLight = new RKSVLight();

                var receipt = new RKSVReceipt();
                // Only JWSToken is set on the receipt before rendering.
                receipt.JWSToken = jws;

                RKSVReceiptOutput output;

                // The result of GetQrCode is not consulted, so true below means only that no
                // exception was thrown.
                rksvLight.GetQrCode(ref receipt, out output);

                qrCode = output.QROutput;
                ocraCode = output.OCRAOutput;

                return true;
            }
            catch (Exception ex)
            {
                // On failure qrCode and ocraCode keep the caller's values.
                return false;
            }
        }

        /// <summary>
        /// Überprüft einen JWS Signatur
        /// </summary>
        public bool VerifyJWS(string jwsCompact, string certificateBase64)
        {
            // No try block: if RKSVLight throws on a malformed token or certificate, a COM client
            // sees a failed HRESULT instead of false.
            var rksvLight = new RKSVLight();

            var retVal = rksvLight.VerifyJWS(jwsCompact, certificateBase64);

            if (retVal.Passed)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Generiert eine Json-Exportdatei aus dem Zertifikat und den JWS-Kompakt-Sigs
        /// </summary>
        public bool ExportJWS(string certificate, string certificateChain, string[] jwsCompactReceipts, ref string exportResult)
        {
            try
            {
                var rksvLight = new RKSVLight();

                // exportResult is filled by RKSVLight; any exception becomes false.
                return rksvLight.ExportJWS(certificate, certificateChain, jwsCompactReceipts, ref exportResult);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Generiert eine Json-Exportdatei aus dem Zertifikat und den JWS-Kompakt-Sigs und schreibt sie als Datei auf den path
        /// </summary>
        public bool ExportJWSToFile(string certificate, string certificateChain, string[] jwsCompactReceipts, string path)
        {
            try
            {
                var exportResult = string.Empty;
                var rksvLight = new RKSVLight();

                if (!rksvLight.ExportJWS(certificate, certificateChain, jwsCompactReceipts, ref exportResult))
                    return false;

                // WriteAllText creates or overwrites the file and writes UTF-8 without a byte
                // order mark; nothing is written when the export fails.
                System.IO.File.WriteAllText(path, exportResult);

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Generiert eine Json-Exportdatei aus dem Zertifikat und den JWS-Kompakt-Sigs in geseparten Strings
        /// </summary>
        /// <param name="delimitedReceipts">Original JWS-Kompakt-Sigs separiert mit ';'</param>
        public bool ExportJWSDelimitedString(string certificate, string certificateChain, string delimitedReceipts, ref string exportResult)
        {
            try
            {
                // Splitting keeps empty entries, so "a;b;" yields three receipts with the last one
                // empty, and an empty string yields a single empty receipt.
                var receiptArray = delimitedReceipts.Split(';');
                var rksvLight = new RKSVLight();

                return rksvLight.ExportJWS(certificate, certificateChain, receiptArray, ref exportResult);
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Generiert eine Json-Exportdatei aus dem Zertifikat und den JWS-Kompakt-Sigs in geseparten Strings und schreibt sie als Datei auf dem path
        /// </summary>
        /// <param name="delimitedReceipts">Original JWS-Kompakt-Sigs separiert mit ';'</param>
        public bool ExportJWSDelimitedStringToFile(string certificate, string certificateChain, string delimitedReceipts, string path)
        {
            try
            {
                var exportResult = string.Empty;
                var rksvLight = new RKSVLight();
                
                // Reuses the in-memory variant, so splitting and export rules are identical; the
                // file is written only after it succeeds.
                if (!ExportJWSDelimitedString(certificate, certificateChain, delimitedReceipts, ref exportResult))
                    return false;

                System.IO.File.WriteAllText(path, exportResult);

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Liest den Machinenlizenzcode aus
        /// </summary>
        public bool GetMachineCode(ref string machinecode)
        {
            try
            {
                // machinecode is changed only on success.
                machinecode = CpuID.GetMachineCode();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }


        /// <summary>
        /// Prüft ob die Lizenz gültig ist.
        /// </summary>
        public bool IsLicenseValid()
        {
            // Reflects the constructor's check; the license file is not read again.
            return m_licensed;
        }

        /// <summary>
        /// Returns null on failure, unlike GetCardReaders; the index-based methods below rely on
        /// that null to reach their error results.
        /// </summary>
        private string[] GetReadersReturned()
        {
            try
            {
                string[] readers;
                if (m_APDU.GetReaders(out readers))
                {
                    return readers;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public int GetReadersCount()
        {
            try
            {
                var readers = GetReadersReturned();
                // Count on a null array throws ArgumentNullException, so a failed enumeration
                // gives -1 while a working one with no readers gives 0.
                return readers.Count();
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        public string GetReaderAt(int position)
        {
            try
            {
                var readers = GetReadersReturned();
                // position is zero-based; with two readers, position 2 throws
                // IndexOutOfRangeException.
                return readers[position];
            }
            catch (Exception ex)
            {
                // Errors return the exception text in place of a reader name, so callers should
                // keep position below GetReadersCount to tell the two apart.
                return ex.Message;
            }
        }

        public string GetVersion(string readername)
        {
            // No try block, so reader errors propagate; the result is the string form of whatever
            // GetCardOSVersion returns.
            var version = m_APDU.GetCardOSVersion(readername);
            return version.ToString();
        }

        public void DecryptAES256_CTR(byte[] encrypted, out byte[] decrypted, byte[] key, string kassenID, string renummer)
        {
            // Uses the shared m_RKSVLight, which the presence checks may have replaced since
            // construction.
            m_RKSVLight.DecryptAES256_CTR(encrypted, out decrypted, key, kassenID, renummer);
        }

        public byte[] DecodeBase64URL(string data)
        {
            // Same Base64URL decoder that ConvertJWSCompactToText uses for the payload and
            // signature.
            return RKSVLight.Base64UrlDecode(data);
        }

        /// <summary>
        /// Ermittelt die Version der DLL
        /// </summary>
        public string GetLibraryVersion()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // Reads the version of this assembly, so it changes only with a rebuild, not with the
            // RKSVLight library.
            Version ver = asm.GetName().Version;

            return ver.ToString();
        }

        public string GetChainApdu(string readername)
        {
            try
            {
                // Only the first part of the chain APDU is read; its bytes come back as Base64,
                // and any exception, including one from a null result, gives an empty string.
                byte[] cert = m_APDU.GetCertChainApduPart1(readername);

                return Convert.ToBase64String(cert);
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }
    }
}
