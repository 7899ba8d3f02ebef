/*
 * Groups shared string constants: an object identifier with a descriptive label and two marker
 * strings. The class holds no state.
 */
namespace RKSV.Light.Common
{
    public class Diverses
    {
        public const string m_OID = "1.2.40.0.10.1.11.1";
        public const string m_OIDVerbose = "Österreichische Finanzverwaltung Registrierkasseninhaber";
        
        public const string m_RKA_ATrust = "_R1-AT1_";
        public const string m_RKA_GTrust = "_R1-AT2_";

        #region c'tors
        public Diverses() 
        {
            
        }
        #endregion
    }
}
