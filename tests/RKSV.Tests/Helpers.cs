/*
 * Creates EC P-256 key pairs with self-signed certificates for the tests, and signs text with the
 * private key in two forms: a compact ES256 JWS whose signature is raw r||s, and a Base64 DER
 * ECDSA signature. Temp only names unique files in the temp folder; callers write them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using RKSV.Light;

namespace RKSV.Tests
{
    /// <summary>
    /// An EC P-256 key pair made for the tests, with a self-signed certificate for it.
    /// </summary>
    public class TestKey
    {
        /// <summary>
        /// One SecureRandom is shared by every instance, both for key generation and for signing
        /// the certificate.
        /// </summary>
        private static readonly SecureRandom Random = new SecureRandom();

        public TestKey()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, Random));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            Private = (ECPrivateKeyParameters)pair.Private;
            // The public key is exported as a DER SubjectPublicKeyInfo, then Base64, not
            // base64url.
            PublicKeyBase64 = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded());

            var certificate = new X509V3CertificateGenerator();
            certificate.SetSerialNumber(BigInteger.ValueOf(4711));
            certificate.SetSubjectDN(new X509Name("CN=Test Key"));
            certificate.SetIssuerDN(new X509Name("CN=Test Key"));
            // The validity runs from one day before to one day after construction, so the
            // certificate is current while the tests run.
            certificate.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certificate.SetNotAfter(DateTime.UtcNow.AddDays(1));
            certificate.SetPublicKey(pair.Public);
            // Issuer and subject are the same name, and the key signs its own certificate, which
            // makes it self-signed.
            CertificateBase64 = Convert.ToBase64String(certificate.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", pair.Private, Random)).GetEncoded());
        }

        public ECPrivateKeyParameters Private { get; private set; }

        public string PublicKeyBase64 { get; private set; }

        public string CertificateBase64 { get; private set; }

        /// <summary>
        /// A compact ES256 JWS over the payload, the signature as r||s like the card's.
        /// </summary>
        public string SignJws(string payload)
        {
            // The header is fixed to ES256, and the signing input is base64url(header) "."
            // base64url(payload), as compact JWS requires.
            string signingInput = RKSVLight.Base64UrlEncode(Encoding.UTF8.GetBytes("{\"alg\":\"ES256\"}")) + "." + RKSVLight.Base64UrlEncode(Encoding.UTF8.GetBytes(payload));
            var signer = new ECDsaSigner();
            signer.Init(true, Private);
            // ECDsaSigner signs a digest it is given, so the SHA-256 of the signing input is
            // computed first.
            BigInteger[] rs = signer.GenerateSignature(DigestUtilities.CalculateDigest("SHA-256", Encoding.UTF8.GetBytes(signingInput)));
            // Each of r and s is left-padded to 32 bytes: reverse, append 32 zeros, take 32,
            // reverse back. A 31-byte r becomes 0x00 followed by its 31 bytes, so r||s is always
            // 64 bytes.
            byte[] signature = rs.SelectMany(n => n.ToByteArrayUnsigned().Reverse().Concat(new byte[32]).Take(32).Reverse()).ToArray();
            return signingInput + "." + RKSVLight.Base64UrlEncode(signature);
        }

        /// <summary>
        /// DER ECDSA (SHA-256) signature, as a licence carries it.
        /// </summary>
        public string SignDer(string text)
        {
            // Unlike SignJws, this signer hashes the data itself and returns the signature
            // DER-encoded.
            ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(true, Private);
            byte[] data = Encoding.UTF8.GetBytes(text);
            signer.BlockUpdate(data, 0, data.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        }
    }

    public static class Temp
    {
        public static string File(string extension)
        {
            // The "N" format gives 32 hex digits without dashes, so two calls don't share a path;
            // nothing is created on disk.
            return Path.Combine(Path.GetTempPath(), "rksv-test-" + Guid.NewGuid().ToString("N") + extension);
        }
    }
}
