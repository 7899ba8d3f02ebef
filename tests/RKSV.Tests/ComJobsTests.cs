/*
 * These tests call the RKSVCOM jobs that need no card. Receipts are signed in software by a
 * TestKey, and output files go to paths from Temp.File. Several tests check that different entry
 * points agree: the QR text against the decoded QR image, the four JSON export calls against each
 * other, and encryption in RKSVLight against decryption in RKSVCOM. Without an installed licence,
 * the signing calls must reject the request with "Invalid license."
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using RKSV.Light;
using RKSVComComplete;
using Xunit;

namespace RKSV.Tests
{
    /// <summary>
    /// The COM class's jobs that need no card.
    /// </summary>
    public class ComJobsTests
    {
        private readonly RKSVCOM m_com = new RKSVCOM();
        /// <summary>
        /// Each TestKey has its own key and certificate, which is why a second TestKey is used
        /// below as the wrong signer.
        /// </summary>
        private readonly TestKey m_key = new TestKey();

        [Fact]
        public void Library_version_is_the_assembly_version()
        {
            Assert.Equal("1.0.0.0", m_com.GetLibraryVersion());
        }

        [Fact]
        public void Licence_is_invalid_without_a_licence_file()
        {
            Assert.False(m_com.IsLicenseValid());
        }

        /// <summary>
        /// The machine code is 32 bytes, given as Base64. The second call is compared but its
        /// return value is not checked.
        /// </summary>
        [Fact]
        public void Machine_code_is_32_bytes_and_stable()
        {
            string first = null, second = null;

            Assert.True(m_com.GetMachineCode(ref first));
            m_com.GetMachineCode(ref second);

            Assert.Equal(32, Convert.FromBase64String(first).Length);
            Assert.Equal(first, second);
        }

        [Fact]
        public void Sign_calls_answer_invalid_license()
        {
            string jws = null, qr = null, ocr = null, answer = null;
            // The Base64 AES key is only needed to fill the argument; the calls fail on the
            // licence first.
            string key = Convert.ToBase64String(new byte[32]);

            Assert.False(m_com.SignReceipt("CASHBOX-DEMO-1", StandInCards.Reader, "123456", "1", "2026-12-14 10:30", "1", "0", "0", "0", "0", "1", "CASHBOX-DEMO-1", key, ref jws, ref qr, ref ocr, ref answer));
            Assert.Equal("Invalid license.", answer);
            // The answer is reset between calls, so each assertion sees the text set by its own
            // call.
            answer = null;
            Assert.False(m_com.SignStornoReceipt("CASHBOX-DEMO-1", StandInCards.Reader, "123456", "2", "2026-12-14 10:30", "1", "0", "0", "0", "0", "CASHBOX-DEMO-1", ref jws, ref qr, ref ocr, ref answer));
            Assert.Equal("Invalid license.", answer);
            answer = null;
            Assert.False(m_com.SignTrainReceipt("CASHBOX-DEMO-1", StandInCards.Reader, "123456", "3", "2026-12-14 10:30", "1", "0", "0", "0", "0", "CASHBOX-DEMO-1", ref jws, ref qr, ref ocr, ref answer));
            Assert.Equal("Invalid license.", answer);
        }

        [Fact]
        public void Receipt_images_hold_its_qr_text()
        {
            // The payload starts with '_' and its fields are separated by '_', as in the receipts
            // that the card signs.
            string jws = m_key.SignJws("_R1-AT2_CASHBOX-DEMO-1_1_2026-12-14T10:30:00_1,00_0,00_0,00_0,00_0,00_AAAAAAAAAAA=_4711_AAAAAAAAAAA=");
            string qr = null, ocr = null;

            Assert.True(m_com.RKSVJwsToImage(jws, ref qr, ref ocr));
            Assert.True(m_com.GetQrCodeString(jws, out string qrText));

            string[] parts = jws.Split('.');
            // The QR text is the decoded payload, then '_', then the signature in standard Base64
            // (not Base64url).
            Assert.Equal(Encoding.UTF8.GetString(RKSVLight.Base64UrlDecode(parts[1])) + "_" + Convert.ToBase64String(RKSVLight.Base64UrlDecode(parts[2])), qrText);
            Assert.Equal(qrText, Images.DecodeQr(qr));
            Bitmap ocrImage = Images.Jpeg(ocr);
            // The OCR image is 1000 by 200 pixels.
            Assert.Equal(new Size(1000, 200), ocrImage.Size);
            // Dark text on a white ground.
            Assert.True(ocrImage.GetPixel(999, 199).GetBrightness() > 0.9f);
            // Some pixel in row 40, within the first 600 columns, must be dark, so the text is
            // actually drawn there.
            Assert.Contains(Enumerable.Range(0, 600).Select(x => ocrImage.GetPixel(x, 40).GetBrightness()), b => b < 0.3f);
        }

        [Fact]
        public void Image_is_saved_in_each_format_and_unknown_types_are_refused()
        {
            string qr = null, ocr = null;
            m_com.RKSVJwsToImage(m_key.SignJws("_R1-AT2_X"), ref qr, ref ocr);
            var formats = new[] { Tuple.Create("bmp", ImageFormat.Bmp), Tuple.Create("jpeg", ImageFormat.Jpeg), Tuple.Create("png", ImageFormat.Png), Tuple.Create("gif", ImageFormat.Gif) };

            foreach (var format in formats)
            {
                string path = Temp.File("." + format.Item1);
                // The MIME type "image/" plus the extension selects the format, and the saved
                // file's RawFormat must match it.
                Assert.True(m_com.SaveImageToFile(qr, path, "image/" + format.Item1));
                using (var image = Image.FromFile(path))
                    Assert.Equal(format.Item2, image.RawFormat);
            }
            string monochrome = Temp.File(".bmp");
            // "mime/mbmp" gives a monochrome bitmap of 1 bit per pixel with a palette.
            Assert.True(m_com.SaveImageToFile(qr, monochrome, "mime/mbmp"));
            using (var image = Image.FromFile(monochrome))
                Assert.Equal(PixelFormat.Format1bppIndexed, image.PixelFormat);
            string unknown = Temp.File(".tif");
            Assert.False(m_com.SaveImageToFile(qr, unknown, "image/tiff"));
            // An unknown MIME type must return false and leave no file behind.
            Assert.False(File.Exists(unknown));
        }

        [Fact]
        public void Signature_is_verified_and_a_changed_receipt_fails()
        {
            string jws = m_key.SignJws("_R1-AT2_CASHBOX-DEMO-1_1");
            char[] changed = jws.ToCharArray();
            // The third character of the payload part is flipped between 'A' and 'B', so it always
            // differs from the original: 'A' becomes 'B', anything else becomes 'A'.
            changed[jws.IndexOf('.') + 3] = changed[jws.IndexOf('.') + 3] == 'A' ? 'B' : 'A';

            Assert.True(m_com.VerifyJWS(jws, m_key.CertificateBase64));
            Assert.False(m_com.VerifyJWS(new string(changed), m_key.CertificateBase64));
            // A valid JWS must also fail against another key's certificate.
            Assert.False(m_com.VerifyJWS(jws, new TestKey().CertificateBase64));
        }

        [Fact]
        public void Receipts_are_exported_as_json()
        {
            string[] receipts = { m_key.SignJws("_R1-AT2_A_1"), m_key.SignJws("_R1-AT2_A_2") };
            // The chain is passed as a bare JSON property, the same form the card jobs return.
            string chain = "\"Zertifizierungsstellen\":[\"" + m_key.CertificateBase64 + "\"]";
            string export = null, delimited = null;
            string file = Temp.File(".json"), delimitedFile = Temp.File(".json");

            Assert.True(m_com.ExportJWS(m_key.CertificateBase64, chain, receipts, ref export));
            Assert.True(m_com.ExportJWSToFile(m_key.CertificateBase64, chain, receipts, file));
            // The delimited variants take the same receipts joined with ';' and must produce the
            // identical JSON.
            Assert.True(m_com.ExportJWSDelimitedString(m_key.CertificateBase64, chain, string.Join(";", receipts), ref delimited));
            Assert.True(m_com.ExportJWSDelimitedStringToFile(m_key.CertificateBase64, chain, string.Join(";", receipts), delimitedFile));

            JObject group = (JObject)JObject.Parse(export)["Belege-Gruppe"][0];
            Assert.Equal(m_key.CertificateBase64, (string)group["Signaturzertifikat"]);
            Assert.Equal(new[] { m_key.CertificateBase64 }, group["Zertifizierungsstellen"].Values<string>());
            Assert.Equal(receipts, group["Belege-kompakt"].Values<string>());
            Assert.Equal(export, File.ReadAllText(file));
            Assert.Equal(export, delimited);
            Assert.Equal(export, File.ReadAllText(delimitedFile));

            // A failed export writes no file and reports the failure.
            string failed = Temp.File(".json");
            // Null receipts make both file exports fail. The same path is used for both calls, so
            // neither may create it.
            Assert.False(m_com.ExportJWSToFile(m_key.CertificateBase64, chain, null, failed));
            Assert.False(m_com.ExportJWSDelimitedStringToFile(m_key.CertificateBase64, chain, null, failed));
            Assert.False(File.Exists(failed));
        }

        [Fact]
        public void Aes_key_is_the_sha256_of_the_initial_value()
        {
            string key = null, error = null;

            Assert.True(m_com.GenerateAes256Key("CASHBOX-DEMO-1-INITIAL", ref key, ref error));
            // The key is the Base64 of the SHA-256 hash of the UTF-8 initial value.
            Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("CASHBOX-DEMO-1-INITIAL"))), key);

            // "too short" has 9 characters, fewer than the 16 required, so the call fails and sets
            // the error text.
            Assert.False(m_com.GenerateAes256Key("too short", ref key, ref error));
            Assert.Equal("The length of the initial value must be at least 16.", error);
        }

        [Fact]
        public void Receipt_is_converted_to_text()
        {
            string jws = m_key.SignJws("_R1-AT2_CASHBOX-DEMO-1_1");
            string text = null, error = null;

            Assert.True(m_com.ConvertJWSCompactToText(jws, ref text, ref error));
            // The text form is the payload, then '_', then the signature in standard Base64, the
            // same as the QR text.
            Assert.Equal("_R1-AT2_CASHBOX-DEMO-1_1_" + Convert.ToBase64String(RKSVLight.Base64UrlDecode(jws.Split('.')[2])), text);

            // A string without dots is not a compact JWS, so the call fails and sets an error.
            Assert.False(m_com.ConvertJWSCompactToText("no dots", ref text, ref error));
            Assert.NotNull(error);
        }

        [Fact]
        public void Turnover_counter_is_decrypted_and_base64url_decoded()
        {
            byte[] key = Enumerable.Range(0, 32).Select(i => (byte)(i * 7)).ToArray();
            // The counter is 1234 = 0x04D2 as 8 big-endian bytes.
            byte[] counter = { 0, 0, 0, 0, 0, 0, 0x04, 0xD2 };
            new RKSVLight().EncryptAES256_CTR(counter, out byte[] encrypted, key, "CASHBOX-DEMO-1", "42");

            // The encrypted bytes make a round trip through Base64url: encoded by RKSVLight,
            // decoded by RKSVCOM. Decryption uses the same key, cashbox id and receipt number
            // "42".
            m_com.DecryptAES256_CTR(m_com.DecodeBase64URL(RKSVLight.Base64UrlEncode(encrypted)), out byte[] decrypted, key, "CASHBOX-DEMO-1", "42");

            Assert.Equal(counter, decrypted);
            // "-_8" is Base64url for "+/8", whose 18 bits 111110 111111 111100 give the bytes FB
            // FF.
            Assert.Equal(new byte[] { 0xFB, 0xFF }, m_com.DecodeBase64URL("-_8"));
        }

        [Fact]
        public void Registration_adds_and_removes_its_keys()
        {
            // A random CLSID under HKEY_CLASSES_ROOT, with an empty InprocServer32 subkey, gives
            // the registration functions a key of their own to change.
            string key = @"CLSID\{" + Guid.NewGuid() + "}";
            using (RegistryKey created = Registry.ClassesRoot.CreateSubKey(key))
                created.CreateSubKey("InprocServer32").Close();
            try
            {
                RKSVCOM.DllRegisterServer(@"HKEY_CLASSES_ROOT\" + key);
                using (RegistryKey registered = Registry.ClassesRoot.OpenSubKey(key))
                {
                    Assert.NotNull(registered.OpenSubKey("Control"));
                    // Registration adds a Control subkey and writes the assembly's CodeBase under
                    // InprocServer32.
                    Assert.Equal(typeof(RKSVCOM).Assembly.CodeBase, registered.OpenSubKey("InprocServer32").GetValue("CodeBase"));
                }

                RKSVCOM.DllUnregisterServer(@"HKEY_CLASSES_ROOT\" + key);
                using (RegistryKey unregistered = Registry.ClassesRoot.OpenSubKey(key))
                {
                    Assert.Null(unregistered.OpenSubKey("Control"));
                    // Unregistering removes the Control subkey and the CodeBase value, but keeps
                    // InprocServer32 itself.
                    Assert.Null(unregistered.OpenSubKey("InprocServer32").GetValue("CodeBase"));
                }
            }
            finally
            {
                // Passing false means no exception is thrown when the key is already gone.
                Registry.ClassesRoot.DeleteSubKeyTree(key, false);
            }
        }
    }
}
