/*
 * Data contract for a user: two Int64 numbers, identity, contact and password-hash strings, a
 * birthday and three role flags, each a plain auto-property serialized under its own name.
 */
using System;

namespace RKSV.Light.Shared
{
    [System.Runtime.Serialization.DataContract]
    public class RKSVUser
    {
        [System.Runtime.Serialization.DataMember]
        public Int64 UIVNR { get; set; }
        [System.Runtime.Serialization.DataMember]
        public Int64 CIVNR { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string GUID { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Username { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Name { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Firstname { get; set; }
        /// <summary>
        /// Holds whatever string the caller assigns. Nothing here computes or checks a hash.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string PasswordSHA256 { get; set; }
        /// <summary>
        /// DateTime is a value type, so an unset birthday is DateTime.MinValue, not null.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public DateTime Birthday { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Phone { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Mobile { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Email { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Address { get; set; }
        /// <summary>
        /// The three flags are independent booleans that default to false. Nothing here enforces
        /// any combination of them.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool IsUser { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool IsAdmin { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool IsKeyAdmin { get; set; }
    }
}
