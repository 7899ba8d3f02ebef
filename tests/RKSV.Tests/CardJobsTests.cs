using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using RKSV.Light;
using RKSV.Light.APDU;
using RKSV.Light.Common;
using RKSV.Light.Shared;
using RKSVComComplete;
using Xunit;

namespace RKSV.Tests
{
    /// <summary>
    /// The card jobs on the stand-in card, through the COM class and, behind the licence, through
    /// RKSVLight.
    /// </summary>
    [Collection("cards")]
    public class CardJobsTests
    {
        /// <summary>
        /// The AES-256 key is the 32 bytes 1, 2, …, 32. The signing test encrypts the turnover
        /// counter with it and decrypts the counter again with the same key.
        /// </summary>
        private static readonly byte[] AesKey = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        private readonly StandInCards m_cards;
        /// <summary>
        /// xUnit builds a new test class instance for each test, so each test gets its own RKSVCOM.
        /// </summary>
        private readonly RKSVCOM m_com = new RKSVCOM();

        /// <summary>
        /// xUnit hands in the StandInCards instance shared by the "cards" collection. Tests in that
        /// collection do not run in parallel, so they never compete for the readers.
        /// </summary>
        public CardJobsTests(StandInCards cards)
        {
            m_cards = cards;
        }

        [Fact]
        public void Readers_are_listed_counted_read_by_position_and_looked_up_by_name()
        {
            string[] readers = m_com.GetCardReaders();

            Assert.Contains(StandInCards.Reader, readers);
            Assert.Contains(StandInCards.SecondReader, readers);
            Assert.Equal(readers.Length, m_com.GetReadersCount());
            // GetReaderAt indexes the same list, in the same order, as GetCardReaders.
            Assert.Equal(readers[1], m_com.GetReaderAt(1));
            Assert.True(m_com.IsCardReaderPresent(StandInCards.Reader));
            // A reader name that no virtual reader carries must not be reported as present.
            Assert.False(m_com.IsCardReaderPresent("Virtual PCD 00 09"));
        }

        [Theory]
        [InlineData(CardOSVersion.GT_OS_5_3)]
        [InlineData(CardOSVersion.AT_OS_5_3)]
        public void Card_number_is_read_and_found(CardOSVersion type)
        {
            string number = m_com.GetCardInReader(m_cards.Use(type));

            // The card number comes back as 16 lowercase hex digits, and the same string must then
            // be found by IsCardNumberPresent.
            Assert.Matches("^[0-9a-f]{16}$", number);
            Assert.True(m_com.IsCardNumberPresent(number));
            Assert.False(m_com.IsCardNumberPresent("0000000000000000"));
        }

        /// <summary>
        /// AT_OS_4_0 is expected to give "Unknown", so GetVersion names only some card types.
        /// </summary>
        [Theory]
        [InlineData(CardOSVersion.GT_OS_5_3, "GT_OS_5_3")]
        [InlineData(CardOSVersion.GT_OS_5_0, "GT_OS_5_0")]
        [InlineData(CardOSVersion.AT_OS_4_0, "Unknown")]
        public void Card_operating_system_is_read(CardOSVersion type, string version)
        {
            Assert.Equal(version, m_com.GetVersion(m_cards.Use(type)));
        }

        [Theory]
        [InlineData(CardOSVersion.GT_OS_5_3)]
        [InlineData(CardOSVersion.GT_OS_5_0)]
        [InlineData(CardOSVersion.AT_OS_5_3)]
        [InlineData(CardOSVersion.AT_OS_4_0)]
        public void Pin_is_checked_in_the_card_types_format(CardOSVersion type)
        {
            string reader = m_cards.Use(type);

            Assert.True(m_com.VerifyPin(reader, StandInCards.Pin));
            Assert.False(m_com.VerifyPin(reader, "654321"));
        }

        /// <summary>
        /// The chain has 2 entries for GT_OS_5_3 and 3 for the other card types.
        /// </summary>
        [Theory]
        [InlineData(CardOSVersion.GT_OS_5_3, 2)]
        [InlineData(CardOSVersion.GT_OS_5_0, 3)]
        [InlineData(CardOSVersion.AT_OS_5_3, 3)]
        [InlineData(CardOSVersion.AT_OS_4_0, 3)]
        public void Certificate_and_chain_are_read(CardOSVersion type, int chainLength)
        {
            string reader = m_cards.Use(type);
            string certificate = null, chain = null;

            Assert.True(m_com.GetCardCertificate(reader, ref certificate, ref chain));

            var card = new X509Certificate2(Convert.FromBase64String(certificate));
            Assert.Contains(type.ToString(), card.Subject);
            // The chain answer is a bare JSON property, "Zertifizierungsstellen":[…], so it is
            // wrapped in braces before parsing.
            JArray authorities = (JArray)JObject.Parse("{" + chain + "}")["Zertifizierungsstellen"];
            Assert.Equal(chainLength, authorities.Count);
            // The last one is the root, which issued itself.
            var root = new X509Certificate2(Convert.FromBase64String((string)authorities.Last));
            Assert.Equal(root.Subject, root.Issuer);
        }

        [Fact]
        public void Certificate_chain_is_built_from_the_trust_store()
        {
            string certificate = CardCertificate(m_cards.Use(CardOSVersion.GT_OS_5_3));
            string file = Temp.File(".cer");
            File.WriteAllBytes(file, Convert.FromBase64String(certificate));

            // The file holds the DER bytes of the card certificate, read from the card just above.
            Assert.True(RKSVLight.GetCertificateChain(file, out string fromFile));
            // Offline revocation finds no revocation list for the stand-in CA, so this one answers
            // false, but lists the same chain.
            APDUMaster.GetCertificateChain(certificate, out string fromBase64);

            // Both routes must list the same chain, whatever each of them returns.
            Assert.Equal(fromFile, fromBase64);
            JToken authorities = JObject.Parse("{" + fromFile + "}")["Zertifizierungsstellen"];
            // The first entry is the card certificate itself. With the issuing CA and the
            // self-signed root, that makes 3 entries.
            Assert.Equal(certificate, (string)authorities[0]);
            Assert.Equal(3, authorities.Count());
            // A null path must give false rather than throw.
            Assert.False(RKSVLight.GetCertificateChain(null, out string none));
        }

        [Fact]
        public void Chain_file_is_read_by_GetChainApdu()
        {
            string reader = m_cards.Use(CardOSVersion.GT_OS_5_3);
            string certificate = CardCertificate(reader);

            // GetChainApdu returns one certificate, the issuing CA's. Its subject must equal the
            // card certificate's issuer.
            var issuing = new X509Certificate2(Convert.FromBase64String(m_com.GetChainApdu(reader)));

            Assert.Equal(new X509Certificate2(Convert.FromBase64String(certificate)).Issuer, issuing.Subject);
        }

        [Theory]
        [InlineData(CardOSVersion.GT_OS_5_3)]
        [InlineData(CardOSVersion.GT_OS_5_0)]
        [InlineData(CardOSVersion.AT_OS_5_3)]
        [InlineData(CardOSVersion.AT_OS_4_0)]
        public void Receipt_is_signed_on_the_card(CardOSVersion type)
        {
            string reader = m_cards.Use(type);
            string certificate = CardCertificate(reader);
            // Receipt number "7" is used again below as the counter input when the turnover is
            // decrypted.
            RKSVReceipt receipt = Receipt("7", 12.50m, "CASHBOX-DEMO-1");

            RetVal result = new RKSVLight().SignReceipt(receipt, out RKSVReceiptOutput output, AesKey, reader, StandInCards.Pin, reader);

            Assert.True(result.Passed, result.Status);
            Assert.True(m_com.VerifyJWS(output.JWSToken, certificate));
            string[] fields = Payload(output.JWSToken);
            // The payload starts with '_', so field 0 is empty and field 1 is the suite: R1-AT2
            // for GT cards, R1-AT1 for AT cards.
            Assert.Equal(type.ToString().StartsWith("GT") ? "R1-AT2" : "R1-AT1", fields[1]);
            // Field 11 is the signing certificate's serial number, field 10 the encrypted turnover
            // counter.
            Assert.Equal(new X509Certificate2(Convert.FromBase64String(certificate)).SerialNumber, fields[11]);
            m_com.DecryptAES256_CTR(Convert.FromBase64String(fields[10]), out byte[] turnover, AesKey, "CASHBOX-DEMO-1", "7");
            // The decrypted bytes are read as a big-endian integer: 12.50 gives the counter 1250 =
            // 0x04E2, so the last two bytes are 0x04 and 0xE2.
            Assert.Equal(1250L, turnover.Aggregate(0L, (value, b) => (value << 8) | b));
            // The QR image must decode to exactly the QR text that the signing call reported.
            Assert.Equal(output.QRText, Images.DecodeQr(output.QROutput));
            Assert.Equal(1000, Images.Jpeg(output.OCRAOutput).Width);
        }

        [Theory]
        [InlineData("STO")]
        [InlineData("TRA")]
        public void Storno_and_training_receipts_carry_their_marker(string marker)
        {
            string reader = m_cards.Use(CardOSVersion.GT_OS_5_3);
            RKSVReceipt receipt = Receipt("8", 0m, "CASHBOX-DEMO-1");

            // For special receipts, field 10 holds the marker itself, Base64-encoded, instead of
            // an encrypted counter.
            RetVal result = new RKSVLight().SignReceiptSpecial(marker, receipt, out RKSVReceiptOutput output, new byte[32], reader, StandInCards.Pin);

            Assert.True(result.Passed, result.Status);
            Assert.True(m_com.VerifyJWS(output.JWSToken, CardCertificate(reader)));
            Assert.Equal(marker, Encoding.UTF8.GetString(Convert.FromBase64String(Payload(output.JWSToken)[10])));
            Assert.Equal(output.QRText, Images.DecodeQr(output.QROutput));
        }

        [Fact]
        public void Wrong_pin_gives_the_failed_device_receipt()
        {
            string reader = m_cards.Use(CardOSVersion.GT_OS_5_3);

            // The PIN is wrong, so the card refuses to sign.
            RetVal result = new RKSVLight().SignReceipt(Receipt("9", 1m, "CASHBOX-DEMO-1"), out RKSVReceiptOutput output, AesKey, reader, "654321", reader);

            Assert.False(result.Passed);
            Assert.Equal("Sicherheitseinrichtung ausgefallen", result.Status);
            // The failed-device receipt carries the UTF-8 text "Sicherheitseinrichtung
            // ausgefallen" in the signature part, Base64url-encoded, so the JWS cannot verify.
            Assert.Equal("Sicherheitseinrichtung ausgefallen", Encoding.UTF8.GetString(RKSVLight.Base64UrlDecode(output.JWSToken.Split('.')[2])));
            Assert.False(m_com.VerifyJWS(output.JWSToken, CardCertificate(reader)));
        }

        [Fact]
        public void Empty_reader_and_unknown_reader_are_refused()
        {
            // The second reader stays in the list but holds no card, so it is tested alongside a
            // reader name that does not exist at all.
            string empty = m_cards.RemoveSecondCard();

            foreach (string reader in new[] { empty, "Virtual PCD 00 09" })
            {
                // Both cases must give the same soft answers ("Unknown", empty strings, false)
                // rather than an exception.
                Assert.Equal("Unknown", m_com.GetVersion(reader));
                Assert.Equal("", m_com.GetCardInReader(reader));
                Assert.False(m_com.VerifyPin(reader, StandInCards.Pin));
                Assert.Equal("", m_com.GetChainApdu(reader));
            }
        }

        /// <summary>
        /// This helper fails the calling test if the certificate cannot be read, so callers always
        /// get a certificate string.
        /// </summary>
        private string CardCertificate(string reader)
        {
            string certificate = null, chain = null;
            Assert.True(m_com.GetCardCertificate(reader, ref certificate, ref chain));
            return certificate;
        }

        /// <summary>
        /// The amount goes into both the normal-rate sum and the plain turnover counter, so the
        /// counter decrypted later equals the amount in cents. The previous-signature field is set
        /// to the cashbox id.
        /// </summary>
        internal static RKSVReceipt Receipt(string number, decimal amount, string previous)
        {
            return new RKSVReceipt
            {
                KassenIdentifikation = "CASHBOX-DEMO-1",
                Belegnummer = number,
                BelegDatumUhrzeit = new DateTime(2026, 12, 14, 10, 30, 0),
                BetragSatzNormal = amount,
                StandUmsatzZaehlerPlain = amount,
                SigVorrigerBeleg = previous
            };
        }

        /// <summary>
        /// The middle part of the compact JWS is decoded from Base64url and split on '_'. A payload
        /// such as "_R1-AT2_X" gives the fields "", "R1-AT2" and "X".
        /// </summary>
        internal static string[] Payload(string jws)
        {
            return Encoding.UTF8.GetString(RKSVLight.Base64UrlDecode(jws.Split('.')[1])).Split('_');
        }
    }

    public static class Images
    {
        public static Bitmap Jpeg(string base64)
        {
            byte[] bytes = Convert.FromBase64String(base64);
            // Every image must start with the JPEG start-of-image marker FF D8 before it is
            // decoded.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes.Take(2).ToArray());
            return new Bitmap(new MemoryStream(bytes));
        }

        public static string DecodeQr(string base64Jpeg)
        {
            var reader = new ZXing.BarcodeReader();
            // Restricting ZXing to QR codes keeps it from reading any other barcode format out of
            // the image.
            reader.Options.PossibleFormats = new[] { ZXing.BarcodeFormat.QR_CODE };
            return reader.Decode(Jpeg(base64Jpeg)).Text;
        }
    }
}
