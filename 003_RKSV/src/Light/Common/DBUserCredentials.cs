/*
 * Holds database connection details, role flags, and cashbox and company identifiers for one user
 * as a mutable set of properties. The constructors set only the four connection strings and,
 * optionally, the three role flags. Cashbox ID, company GUID and both numeric IDs keep their
 * defaults until their setters are called.
 */
namespace RKSV.Light.Common
{
    public class DBUserCredentials
    {
        #region member

        /// <summary>
        /// String fields start as empty strings rather than null, so their getters return "" when
        /// nothing has been assigned.
        /// </summary>
        private string m_server = string.Empty;
        private string m_database = string.Empty;
        private string m_username = string.Empty;
        private string m_password = string.Empty;
        private string m_kassa_id = string.Empty;
        private string m_company_guid = string.Empty;
        /// <summary>
        /// All role flags default to false, so a user built with the parameterless or four-argument
        /// constructor has no role.
        /// </summary>
        private bool is_user = false;
        private bool m_isadmin = false;
        private bool is_keyadmin = false;
        /// <summary>
        /// No constructor sets the numeric IDs; they read 0 until assigned.
        /// </summary>
        private long m_userivnr = 0;
        private long m_companyivnr = 0;

        #endregion

        #region c'tors

        public DBUserCredentials()    
        {
        }
        /// <summary>
        /// Leaves the role flags false and the remaining identifiers at their defaults.
        /// </summary>
        public DBUserCredentials(string server, string database, string username, string password)
        {
            m_server = server;
            m_database = database;
            m_username = username;
            m_password = password;
        }
        public DBUserCredentials(string server, string database, string username, string password, bool isuser, bool isadmin, bool iskeyadmin)
        {
            m_server = server;
            m_database = database;
            m_username = username;
            m_password = password;
            is_user = isuser;
            m_isadmin = isadmin;
            is_keyadmin = iskeyadmin;
        }

        #endregion
        #region public properties
        public string Server
        {
            get { return m_server; }
            set { m_server = value; }
        }
        public string Database
        {
            get { return m_database; }
            set { m_database = value; }
        }
        public string Username
        {
            get { return m_username; }
            set { m_username = value; }
        }
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }
        /// <summary>
        /// Reads and writes m_kassa_id.
        /// </summary>
        public string CashboxID
        {
            get { return m_kassa_id; }
            set { m_kassa_id = value; }
        }
        public string CompanyGUID
        {
            get { return m_company_guid; }
            set { m_company_guid = value; }
        }
        public bool IsUser
        {
            get { return is_user; }
            set { is_user = value; }
        }
        public bool IsAdmin
        {
            get { return m_isadmin; }
            set { m_isadmin = value; }
        }
        public bool IsKeyAdmin
        {
            get { return is_keyadmin; }
            set { is_keyadmin = value; }
        }
        public long UserIVNR
        {
            get { return m_userivnr; }
            set { m_userivnr = value; }
        }
        public long CompanyIVNR
        {
            get { return m_companyivnr; }
            set { m_companyivnr = value; }
        }
        #endregion
    }
}
