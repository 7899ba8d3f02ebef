namespace RKSV.Light.Shared
{
    /// <summary>
    /// Hilfsklasse mit den Ausgabestrings.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class RKSVReceiptOutput
    {
        /// <summary>
        /// QR Code.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string QROutput { get; set; }

        /// <summary>
        /// OCR Code.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string OCRAOutput { get; set; }

        /// <summary>
        /// QR Text
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string QRText { get; set; }

        /// <summary>
        /// OCR Text
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string OCRAText { get; set; }

        /// <summary>
        /// JWS Token
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string JWSToken { get; set; }

    }
}
