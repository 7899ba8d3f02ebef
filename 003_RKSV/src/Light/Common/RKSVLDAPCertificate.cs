/*
 * Reads a public certificate from an LDAP directory using anonymous binds. It builds a
 * distinguished name directly from a serial number, or it searches a hardware-id attribute formed
 * from a card serial. A wrapper returns the first lookup as Base64 text together with a RetVal
 * status.
 */
using System;
using System.DirectoryServices;

namespace RKSV.Light.Common
{
    public class RKSVLDAPCertificate
    {
        #region c'tors 
        public RKSVLDAPCertificate()
        {
        }
        #endregion

        #region public members

        /// <summary>
        /// If the attribute is missing, GetPublicCertificate returns null and
        /// Convert.ToBase64String throws. That case, like any LDAP failure, ends in the catch with
        /// a null certificate and error code 1.
        /// </summary>
        public static RetVal GetCertificateForRKSCard(string serial, out string certificate)
        {
            try
            {
                certificate = Convert.ToBase64String(GetPublicCertificate(serial));
                return RetVal.OK();

            }
            catch (Exception ex)
            {
                certificate = null;
                return RetVal.Error(ex.Message, 1);

            }
        }

        public static byte[] GetPublicCertificate(string serial)
        {
            // The serial is concatenated into the distinguished name unchanged.
            using (DirectoryEntry de = new DirectoryEntry("LDAP://ldap.globaltrust.eu:389/serialNumber=" + serial + ",ou=GLOBALTRUST QUALIFIED TEST,o=GLOBALTRUST,c=AT", "", ""
                , AuthenticationTypes.None))
            { return de.Properties["userCertificate;binary"].Value as byte[]; }
        }

        public static byte[] GetPublicCertificateByCardSerial(string serial)
        {
            // Pairs the first 16 characters with colons, so "0123456789ABCDEF" becomes
            // "01:23:45:67:89:AB:CD:EF". A shorter serial throws IndexOutOfRangeException, and
            // characters beyond 16 are ignored.
            string pub_serial = string.Empty + serial[0] + serial[1] + ":" + serial[2] + serial[3] + ":" + serial[4] + serial[5] + ":" + serial[6] + serial[7] + ":" 
                + serial[8] + serial[9] + ":" + serial[10] + serial[11] + ":" + serial[12] + serial[13] + ":" + serial[14] + serial[15];
            using (DirectoryEntry de = new DirectoryEntry("LDAP://ldap.globaltrust.eu:389/ou=GLOBALTRUST QUALIFIED TEST,o=GLOBALTRUST,c=AT", "", ""
                , AuthenticationTypes.None))
            {
                DirectorySearcher ds = new DirectorySearcher(de);
                ds.Filter = "(ecmScdHardwareId=" + pub_serial + ")";
                // FindOne returns null when nothing matches: no certificate.
                SearchResult result = ds.FindOne();
                if (result == null)
                    return null;
                // Binds a new entry to the matched path so the certificate attribute can be read
                // from that object.
                using (DirectoryEntry entry = new DirectoryEntry(result.Path, "", "", AuthenticationTypes.None))
                {
                    return entry.Properties["userCertificate;binary"].Value as byte[];
                }
            }
        }
        #endregion
    }
}
