/*
 * Holds the connection, account and license settings as one serializable object: a host address
 * with its user name and password, a database host, name and login, company and card identifiers,
 * and license data such as the license text, machine code, server or client flags, a cash box
 * count and a validity period. Every property only reads or writes its private backing field, with
 * no checks or conversions, so any value, including null, is stored as given.
 */
using RKSV.Common.Extensions;
using System;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace RKSV.Common.Configuration
{
    /// <summary>
    /// Marked for runtime serialization; all state lives in the private fields below, and the class
    /// relies on the implicit parameterless constructor.
    /// </summary>
    [Serializable()]
    public class RKSVConfiguration
    {
        /// <summary>
        /// String settings start as empty strings rather than null, so reading a property before it
        /// is set returns an empty string.
        /// </summary>
        private string m_HostAddress = string.Empty;
        private string m_HostUsername = string.Empty;
        private string m_HostPassword = string.Empty;
        private string m_DatabaseHost = string.Empty;
        private string m_Database = string.Empty;
        private string m_Username = string.Empty;
        private string m_Password = string.Empty;
        /// <summary>
        /// Numeric and flag settings start at zero or false until assigned.
        /// </summary>
        private long m_CompanyID = 0;
        private long m_CardID = 0;
        private string m_LicenseString = string.Empty;
        private string m_MachineCode = string.Empty;
        private bool m_IsServerLicense = false;
        private bool m_IsClientLicense = false;
        private Int32 m_licensedCashBoxes = 0;
        /// <summary>
        /// The validity dates are not initialised, so until set they hold default(DateTime), which
        /// is DateTime.MinValue.
        /// </summary>
        private DateTime m_LicenseFrom;
        private DateTime m_LicenseTo;

        /// <summary>
        /// Exposes m_HostAddress under a different name; the setter stores the value unchanged.
        /// </summary>
        public string WCFHostAddress
        {
            get
            {
                return m_HostAddress;
            }

            set
            {
                m_HostAddress = value;
            }
        }
        public string HostUsername
        {
            get
            {
                return m_HostUsername;
            }

            set
            {
                m_HostUsername = value;
            }
        }
        public string HostPassword
        {
            get
            {
                return m_HostPassword;
            }

            set
            {
                m_HostPassword = value;
            }
        }

        public string DatabaseHost
        {
            get
            {
                return m_DatabaseHost;
            }

            set
            {
                m_DatabaseHost = value;
            }
        }

        /// <summary>
        /// Backed by m_Database, not by a field named after the property.
        /// </summary>
        public string DatabaseName
        {
            get
            {
                return m_Database;
            }

            set
            {
                m_Database = value;
            }
        }

        public string Username
        {
            get
            {
                return m_Username;
            }

            set
            {
                m_Username = value;
            }
        }
        public string Password
        {
            get
            {
                return m_Password;
            }

            set
            {
                m_Password = value;
            }
        }
        public long CompanyID
        {
            get
            {
                return m_CompanyID;
            }

            set
            {
                m_CompanyID = value;
            }
        }
        public long CardID
        {
            get
            {
                return m_CardID;
            }

            set
            {
                m_CardID = value;
            }
        }
        public string LicenseString
        {
            get
            {
                return m_LicenseString;
            }

            set
            {
                m_LicenseString = value;
            }
        }
        public string MachineCode
        {
            get
            {
                return m_MachineCode;
            }
            set
            {
                m_MachineCode = value;
            }
        }
        /// <summary>
        /// The server and client flags are independent fields, so both may be true, or both false,
        /// at once.
        /// </summary>
        public bool IsServerLicense
        {
            get
            {
                return m_IsServerLicense;
            }

            set
            {
                m_IsServerLicense = value;
            }
        }
        public bool IsClientLicense
        {
            get
            {
                return m_IsClientLicense;
            }

            set
            {
                m_IsClientLicense = value;
            }
        }

        /// <summary>
        /// The lower-case name stands as is; it reads and writes m_licensedCashBoxes.
        /// </summary>
        public int licensedCashBoxes
        {
            get
            {
                return m_licensedCashBoxes;
            }

            set
            {
                m_licensedCashBoxes = value;
            }
        }

        /// <summary>
        /// Backed by m_LicenseFrom; nothing here compares it with LicenseValidTo, so a start later
        /// than the end is accepted.
        /// </summary>
        public DateTime LicenseValidFrom
        {
            get
            {
                return m_LicenseFrom;
            }

            set
            {
                m_LicenseFrom = value;
            }
        }
        public DateTime LicenseValidTo
        {
            get
            {
                return m_LicenseTo;
            }

            set
            {
                m_LicenseTo = value;
            }
        }
    }
}
