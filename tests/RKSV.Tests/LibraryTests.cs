/*
 * Tests the library's licence checks, the encrypted settings file, the activation string in the
 * registry, and both AES-256-CTR helpers. Licences are built as XML carrying this machine's code
 * and are signed with a key made by the test itself, so the library's signature check must refuse
 * them. The counter-mode test recomputes the keystream with plain AES-ECB and compares it byte for
 * byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using RKSV.Common.Configuration;
using RKSV.Light;
using RKSVComComplete;
using Xunit;

namespace RKSV.Tests
{
    /// <summary>
    /// The library's jobs beside the COM class's.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test signs with a freshly
        /// generated key.
        /// </summary>
        private readonly TestKey m_key = new TestKey();

        private string Licence(string type, DateTime expiration, int quantity)
        {
            // The Expiration uses the round-trip "o" format, and the MachineCode feature comes
            // from CpuID so it matches the machine running the test.
            string unsigned = "<License><Type>" + type + "</Type><Expiration>" + expiration.ToString("o") + "</Expiration><Quantity>" + quantity
                + "</Quantity><ProductFeatures><Feature name=\"MachineCode\">" + CpuID.GetMachineCode() + "</Feature></ProductFeatures></License>";
            // The signature covers the XML without the Signature element, which is then inserted
            // just before the closing License tag.
            return unsigned.Replace("</License>", "<Signature>" + m_key.SignDer(unsigned) + "</Signature></License>");
        }

        [Fact]
        public void Licence_signed_by_another_key_or_expired_is_refused()
        {
            var license = new RKSVLicense();
            string file = Temp.File(".lic");
            File.WriteAllText(file, Licence("Standard", DateTime.UtcNow.AddYears(1), 1));

            // Only the signature is wrong here, so exactly one error mentioning it is expected,
            // with no features returned.
            Assert.False(license.VerifyFromFile(file, out Dictionary<string, string> errors, out Dictionary<string, string> features));
            Assert.Contains("signature", errors.Values.Single());
            Assert.Empty(features);

            // This licence has both a foreign signature and a past expiration; two errors are
            // expected, one of them about expiry.
            Assert.False(license.VerifyLicense(Licence("Trial", DateTime.UtcNow.AddDays(-1), 1), out errors, out features));
            Assert.Equal(2, errors.Count);
            Assert.Contains(errors.Values, message => message.Contains("expired"));

            // A fresh temp path is never written, so the file is missing and the error is keyed by
            // the exception's full type name.
            Assert.False(license.VerifyFromFile(Temp.File(".lic"), out errors, out features));
            Assert.Equal("System.IO.FileNotFoundException", errors.Keys.Single());
        }

        [Fact]
        public void Licence_count_is_compared_with_the_quantity()
        {
            string file = Temp.File(".lic");
            File.WriteAllText(file, Licence("Standard", DateTime.UtcNow.AddYears(1), 2));

            // The quantity is 2: asking for 2 licences passes, while 3 exceeds it and fails.
            Assert.True(new RKSVLicense().VerifyLicenseCount(file, 2));
            Assert.False(new RKSVLicense().VerifyLicenseCount(file, 3));
        }

        [Fact]
        public void Settings_file_is_saved_encrypted_and_loaded()
        {
            var config = new ClientConfig();
            var settings = new RKSVConfiguration { WCFHostAddress = "net.tcp://localhost/RKSV", CompanyID = 42, LicenseValidTo = new DateTime(2027, 1, 1) };
            string file = Temp.File(".cfg");

            Assert.True(config.SaveEncryptedConfigFile(settings, file));
            // The host address must not appear in the raw file bytes, which shows the content is
            // not stored as plain text.
            Assert.DoesNotContain("net.tcp", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(file)));
            Assert.True(config.LoadEncryptedConfigFile(out RKSVConfiguration loaded, file));

            Assert.Equal("net.tcp://localhost/RKSV", loaded.WCFHostAddress);
            Assert.Equal(42, loaded.CompanyID);
            Assert.Equal(new DateTime(2027, 1, 1), loaded.LicenseValidTo);
            // Loading from a path that was never written returns false.
            Assert.False(config.LoadEncryptedConfigFile(out loaded, Temp.File(".cfg")));
        }

        [Fact]
        public void Activation_string_is_kept_in_the_registry()
        {
            var config = new ClientConfig();
            // A new GUID each run keeps a value left in the registry from an earlier run from
            // making the test pass.
            string activation = Guid.NewGuid().ToString();
            string loaded = null;

            Assert.True(config.SaveActivationInRegistry(activation).Passed);
            Assert.True(config.LoadActivationFromRegistry(ref loaded).Passed);
            Assert.Equal(activation, loaded);
        }

        [Fact]
        public void Turnover_counter_is_aes256_in_counter_mode()
        {
            var light = new RKSVLight();
            // The key bytes run from 255 down to 224, and the 20 plaintext bytes span two AES
            // blocks, so the second counter block is used too.
            byte[] key = Enumerable.Range(0, 32).Select(i => (byte)(255 - i)).ToArray();
            byte[] plain = Enumerable.Range(0, 20).Select(i => (byte)i).ToArray();

            Assert.True(light.EncryptAES256_CTR(plain, out byte[] encrypted, key, "CASHBOX-DEMO-1", "5").Passed);

            // Keystream: AES-ECB of the counter block, then of the block counted up by one.
            byte[] counter = light.GetIV("CASHBOX-DEMO-1", "5");
            byte[] next = (byte[])counter.Clone();
            // Raising only the last byte equals the full 128-bit increment as long as that byte
            // does not wrap past 255.
            next[15]++;
            var aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            // ECB without padding over the two 16-byte counter blocks yields 32 keystream bytes,
            // of which the first 20 are used.
            byte[] keystream = aes.CreateEncryptor(key, null).TransformFinalBlock(counter.Concat(next).ToArray(), 0, 32);
            // Counter mode XORs each plaintext byte with the keystream byte at the same position.
            Assert.Equal(plain.Select((b, i) => (byte)(b ^ keystream[i])).ToArray(), encrypted);

            Assert.True(light.DecryptAES256_CTR(encrypted, out byte[] decrypted, key, "CASHBOX-DEMO-1", "5").Passed);
            Assert.Equal(plain, decrypted);
            // A 7-byte key is not a valid AES-256 key, so encryption reports failure.
            Assert.False(light.EncryptAES256_CTR(plain, out encrypted, new byte[7], "CASHBOX-DEMO-1", "5").Passed);
        }

        [Fact]
        public void Password_is_encrypted_and_decrypted_again()
        {
            var light = new RKSVLight();
            byte[] encrypted = null;
            string decrypted = null, wrong = null;

            Assert.True(light.EncryptAES256_CTR("secret", "Kassenpasswort", ref encrypted).Passed);
            Assert.True(light.DecryptAES256_CTR("secret", ref decrypted, encrypted).Passed);
            // The result of a wrong-password decryption is not checked for Passed; only the text
            // it yields must differ.
            light.DecryptAES256_CTR("other", ref wrong, encrypted);

            Assert.Equal("Kassenpasswort", decrypted);
            Assert.NotEqual("Kassenpasswort", wrong);
        }
    }
}
