// Stand-in for the NuGet package Portable.Licensing (not served here). A licence is an XML
// document, <License> with Type, Expiration, Quantity, ProductFeatures/Feature[@name] and
// Signature: the Base64 DER ECDSA (SHA-256) signature over the document without its Signature
// element, written without formatting.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Portable.Licensing.Validation;

namespace Portable.Licensing
{
    public enum LicenseType
    {
        Trial = 1,
        Standard = 2
    }

    public class License
    {
        private readonly XElement m_xml;

        private License(XElement xml)
        {
            m_xml = xml;
            ProductFeatures = new LicenseAttributes(xml.Element("ProductFeatures"));
        }

        public static License Load(string xml)
        {
            return new License(XElement.Parse(xml, LoadOptions.None));
        }

        public LicenseType Type
        {
            get { return (LicenseType)Enum.Parse(typeof(LicenseType), (string)m_xml.Element("Type")); }
        }

        public int Quantity
        {
            get { return (int?)m_xml.Element("Quantity") ?? 1; }
        }

        public DateTime Expiration
        {
            get { return ((DateTime?)m_xml.Element("Expiration") ?? DateTime.MaxValue).ToUniversalTime(); }
        }

        public LicenseAttributes ProductFeatures { get; private set; }

        public ValidationChain Validate()
        {
            return new ValidationChain(this);
        }

        /// <summary>
        /// The signature checked with the Base64 SubjectPublicKeyInfo of an EC key.
        /// </summary>
        internal bool VerifySignature(string publicKey)
        {
            string signature = (string)m_xml.Element("Signature");
            if (string.IsNullOrEmpty(signature))
                return false;

            var unsigned = new XElement(m_xml);
            unsigned.Element("Signature").Remove();
            byte[] data = System.Text.Encoding.UTF8.GetBytes(unsigned.ToString(SaveOptions.DisableFormatting));

            var key = Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
            var signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(false, key);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(Convert.FromBase64String(signature));
        }
    }

    public class LicenseAttributes
    {
        private readonly XElement m_xml;

        internal LicenseAttributes(XElement xml)
        {
            m_xml = xml ?? new XElement("ProductFeatures");
        }

        public string Get(string name)
        {
            return m_xml.Elements("Feature").Where(f => (string)f.Attribute("name") == name).Select(f => f.Value).FirstOrDefault();
        }

        public IDictionary<string, string> GetAll()
        {
            return m_xml.Elements("Feature").ToDictionary(f => (string)f.Attribute("name"), f => f.Value);
        }
    }
}
