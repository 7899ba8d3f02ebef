/*
 * Carries one receipt for data-contract serialization: register identification, receipt number and
 * time, amounts per tax-rate bucket, and the turnover counter in plain and encrypted form. It also
 * holds the certificate serial number, the signatures of this receipt and the previous one, and
 * the JWS token with its header, payload and signature parts. Every public property is a plain
 * get/set over a backing field, with no checks or conversions. The private GUID property has no
 * DataMember attribute, so it is not serialized.
 */
using System;

namespace RKSV.Light.Shared
{
    /// <summary>
    /// RKSV Receipt
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class RKSVReceipt
    {
        /// <summary>
        /// KasseGuid. Und zwar IMMER in Kleinbuchstaben.
        /// </summary>
        string GUID { get; set; }

        #region Interfaceklasse Receipt
        /// <summary>
        /// Initialisers run only through the constructor. DataContractSerializer creates instances
        /// without calling it, so after deserialization a member absent from the input is null or
        /// zero rather than these defaults.
        /// </summary>
        string m_KassenIdentifikation = string.Empty;
        string m_Belegnummer = string.Empty;
        /// <summary>
        /// Set to local time at construction, so a receipt whose BelegDatumUhrzeit is never
        /// assigned carries its creation time.
        /// </summary>
        DateTime m_DatumUhrzeit = DateTime.Now;
        /// <summary>
        /// Amounts use decimal, so cent values add exactly: 0.1m + 0.2m is 0.3m.
        /// </summary>
        decimal m_BetragSatzNormal = 0.0m;
        decimal m_BetragSatzErmaessigt1 = 0.0m;
        decimal m_BetragSatzErmaessigt2 = 0.0m;
        decimal m_BetragSatzNull = 0.0m;
        decimal m_BetragSatzBesonders = 0.0m;
        /// <summary>
        /// The plain counter is a decimal while its encrypted counterpart is a string. Setting one
        /// leaves the other untouched.
        /// </summary>
        decimal m_StandUmsatzZaehlerPlain = 0.0m;
        string m_StandUmsatzzaehlerAES = string.Empty;
        string m_ZertifikatSeriennummer = string.Empty;
        /// <summary>
        /// Each receipt stores both its own signature and the previous one, so a caller can link
        /// every receipt to its predecessor.
        /// </summary>
        string m_SigVorrigerBeleg = string.Empty;
        string m_SigBeleg = string.Empty;

        /// <summary>
        /// The token and its three parts are stored separately. Setting one never updates the
        /// others.
        /// </summary>
        string m_JWSToken = string.Empty;
        string m_JWSHeader = string.Empty;
        string m_JWSPayload = string.Empty;
        string m_JWSSignature = string.Empty;

        /// <summary>
        /// KassenID
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string KassenIdentifikation
        {
            // DataMember uses the property name as the member name, so renaming a property changes
            // the serialized form.
            get { return m_KassenIdentifikation; }
            set { m_KassenIdentifikation = value; }
        }

        /// <summary>
        /// Belegnummer
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string Belegnummer
        {
            get { return m_Belegnummer; }
            set { m_Belegnummer = value; }
        }

        /// <summary>
        /// Belegdatum
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public DateTime BelegDatumUhrzeit
        {
            get { return m_DatumUhrzeit; }
            set { m_DatumUhrzeit = value; }
        }

        /// <summary>
        /// Betrag Satz Normal
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public decimal BetragSatzNormal
        {
            get { return m_BetragSatzNormal; }
            set { m_BetragSatzNormal = value; }
        }

        /// <summary>
        /// Betrag Satz Ermäßigt 1
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public decimal BetragSatzErmaessigt1
        {
            get { return m_BetragSatzErmaessigt1; }
            set { m_BetragSatzErmaessigt1 = value; }
        }

        /// <summary>
        /// Betrag Satz Ermäßigt 2
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public decimal BetragSatzErmaessigt2
        {
            get { return m_BetragSatzErmaessigt2; }
            set { m_BetragSatzErmaessigt2 = value; }
        }

        /// <summary>
        /// Betrag Satz Null
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public decimal BetragSatzNull
        {
            get { return m_BetragSatzNull; }
            set { m_BetragSatzNull = value; }
        }

        /// <summary>
        /// Betrag Satz Besonders
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public decimal BetragSatzBesonders
        {
            get { return m_BetragSatzBesonders; }
            set { m_BetragSatzBesonders = value; }
        }

        /// <summary>
        /// Umsatzzähler (Klartext/Plain)
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public decimal StandUmsatzZaehlerPlain
        {
            get { return m_StandUmsatzZaehlerPlain; }
            set { m_StandUmsatzZaehlerPlain = value; }
        }

        /// <summary>
        /// Umsatzzähler (Verschlüsselt/AES)
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string StandUmsatzZaehlerAES
        {
            // The backing field differs in letter case from the property. Only the property name
            // appears in serialized output.
            get { return m_StandUmsatzzaehlerAES; }
            set { m_StandUmsatzzaehlerAES = value; }
        }

        /// <summary>
        /// Seriennummer des Signaturzertifikates
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string ZertifikatSeriennummer
        {
            get { return m_ZertifikatSeriennummer; }
            set { m_ZertifikatSeriennummer = value; }
        }

        /// <summary>
        /// Signatur des VORIGEN Beleges (Signatur des letzten Receipts).
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string SigVorrigerBeleg
        {
            get { return m_SigVorrigerBeleg; }
            set { m_SigVorrigerBeleg = value; }
        }

        /// <summary>
        /// Signatur dieses Belegs (des momentanen Receipts)
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string SigBeleg
        {
            get { return m_SigBeleg; }
            set { m_SigBeleg = value; }
        }


        /// <summary>
        /// JWS Token - zu Signieren
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string JWSToken
        {
            get { return m_JWSToken; }
            set { m_JWSToken = value; }
        }


        /// <summary>
        /// JWSHeader
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string JWSHeader
        {
            get { return m_JWSHeader; }
            set { m_JWSHeader = value; }
        }


        /// <summary>
        /// JWSPayload mit den Receiptdaten
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string JWSPayload
        {
            get { return m_JWSPayload; }
            set { m_JWSPayload = value; }
        }

        /// <summary>
        /// Signatur der JWSPayload
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string JWSSignature
        {
            get { return m_JWSSignature; }
            set { m_JWSSignature = value; }
        }


        #endregion
    }
}
