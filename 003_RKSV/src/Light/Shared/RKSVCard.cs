namespace RKSV.Light.Shared
{
    /// <summary>
    /// A signature card, as the service contract passes it.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class RKSVCard
    {
    }
}
