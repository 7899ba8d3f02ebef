/*
 * Data contract for a cash box: three Int64 numbers, a name and two GUID strings, each a plain
 * auto-property serialized under its own property name.
 */
using System;

namespace RKSV.Light.Shared
{
    [System.Runtime.Serialization.DataContract]
    public class RKSVCashBox
    {
        [System.Runtime.Serialization.DataMember]
        public Int64 KIVNR { get; set; }
        [System.Runtime.Serialization.DataMember]
        public Int64 CompanyIVNR { get; set; }
        [System.Runtime.Serialization.DataMember]
        public Int64 CardIVNR { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string Name { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string KassaGuid { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string CardGuid { get; set; }
    }
}
