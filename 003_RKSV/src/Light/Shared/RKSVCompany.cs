/*
 * Data contract for a company record: an Int64 number, a GUID string, and name, address, phone,
 * email, web and UID strings. Each is an auto-property without checks, so any string, including
 * null, is accepted.
 */
using System;

namespace RKSV.Light.Shared
{
    [System.Runtime.Serialization.DataContract]
    public class RKSVCompany
    {
        [System.Runtime.Serialization.DataMember]
        public Int64 CIVNR { get; set; }
        /// <summary>
        /// A string rather than System.Guid, so format and letter case are whatever the caller
        /// stores.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string GUID { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string Name { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string Street { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string City { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string ZIP { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string Phone1 { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string Phone2 { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string Phone3 { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string Email { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string Web { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string UID { get; set; }
        
    }
}
