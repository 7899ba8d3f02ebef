// Stand-in signature card: not a real card. The key pair and certificates that it makes at start:
// an EC P-256 card key certified by a stand-in issuing CA under a stand-in root, both RSA (Mono's
// X509Chain cannot read a CA's EC key). The CA names carry a random suffix so that the roots of
// earlier starts in Mono's trust store do not get in the way.
using System;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SmartCard
{
    public class Pki
    {
        private readonly SecureRandom m_random = new SecureRandom();
        private readonly ECPrivateKeyParameters m_cardKey;

        public Pki(string cardName)
        {
            string suffix = new BigInteger(32, m_random).ToString(16);
            var rsa = new RsaKeyPairGenerator();
            rsa.Init(new KeyGenerationParameters(m_random, 2048));
            AsymmetricCipherKeyPair rootKey = rsa.GenerateKeyPair();
            AsymmetricCipherKeyPair issuingKey = rsa.GenerateKeyPair();

            var ec = new ECKeyPairGenerator();
            ec.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, m_random));
            AsymmetricCipherKeyPair cardKey = ec.GenerateKeyPair();
            m_cardKey = (ECPrivateKeyParameters)cardKey.Private;

            var rootName = new X509Name("CN=Stand-in Root CA " + suffix + ",O=Stand-in,C=AT");
            var issuingName = new X509Name("CN=Stand-in Issuing CA " + suffix + ",O=Stand-in,C=AT");
            var cardSubject = new X509Name("CN=Stand-in Signature Card " + cardName + ",O=Stand-in,C=AT");

            RootCertificate = Certify(rootName, rootKey.Public, rootName, rootKey.Private, true);
            IssuingCertificate = Certify(issuingName, issuingKey.Public, rootName, rootKey.Private, true);
            CardCertificate = Certify(cardSubject, cardKey.Public, issuingName, issuingKey.Private, false);
        }

        public byte[] RootCertificate { get; private set; }

        public byte[] IssuingCertificate { get; private set; }

        public byte[] CardCertificate { get; private set; }

        /// <summary>
        /// ECDSA over the hash with the card key, as r||s of 32 bytes each.
        /// </summary>
        public byte[] Sign(byte[] hash)
        {
            var signer = new ECDsaSigner();
            signer.Init(true, new ParametersWithRandom(m_cardKey, m_random));
            BigInteger[] rs = signer.GenerateSignature(hash);
            byte[] signature = new byte[64];
            byte[] r = rs[0].ToByteArrayUnsigned();
            byte[] s = rs[1].ToByteArrayUnsigned();
            Array.Copy(r, 0, signature, 32 - r.Length, r.Length);
            Array.Copy(s, 0, signature, 64 - s.Length, s.Length);
            return signature;
        }

        private byte[] Certify(X509Name subject, AsymmetricKeyParameter publicKey, X509Name issuer, AsymmetricKeyParameter issuerKey, bool isCA)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(63, m_random).Add(BigInteger.One));
            generator.SetSubjectDN(subject);
            generator.SetIssuerDN(issuer);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(5));
            generator.SetPublicKey(publicKey);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(isCA));
            generator.AddExtension(X509Extensions.KeyUsage, true,
                new KeyUsage(isCA ? KeyUsage.KeyCertSign | KeyUsage.CrlSign : KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey, m_random)).GetEncoded();
        }
    }
}
