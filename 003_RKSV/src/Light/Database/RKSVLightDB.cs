/*
 * Data access for the RKSV Light SQL Server database through one typed dataset and its table
 * adapters. MakeSqlConnection must run first: it opens the shared SqlConnection, checks the user's
 * password against a stored SHA-256 hash, and on a match points every adapter at that connection.
 * The Store and Get methods then work on the tables of that single dataset, so rows read or added
 * by one call stay in memory for the next. GetNextIVNR hands out per-table sequence numbers inside
 * a serializable transaction, and Logout closes the connection.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using RKSV.Light.Common;
using System.ServiceModel;
using RKSVComComplete;
using RKSV.Light.Database;
using System.Security.Cryptography;
using System.IO;

namespace RKSV.Light.Database
{
    public class RKSVLightDB
    {
        

        /// <summary>
        /// Shared connection, null until MakeSqlConnection assigns it, so Logout and GetNextIVNR
        /// need a prior call to MakeSqlConnection.
        /// </summary>
        SqlConnection m_sqlconnection;
        /// <summary>
        /// Single dataset that every Get method fills and every Store method adds to; the tables
        /// handed out are this dataset's own tables, not copies.
        /// </summary>
        private dsRKSVLightDev m_dsRKSVLight = new dsRKSVLightDev();
        public dsRKSVLightDev dsRKSVLight
        {
            get { return m_dsRKSVLight; }
            set { m_dsRKSVLight = value; }
        }

        /// <summary>
        /// Each adapter is created here without a connection and receives one only when
        /// MakeSqlConnection matches a password; an adapter put in through a setter after that
        /// login does not get the connection.
        /// </summary>
        private dsRKSVLightDevTableAdapters.taRKSVIVNRMaster m_taIVNRMaster = new dsRKSVLightDevTableAdapters.taRKSVIVNRMaster();
        public dsRKSVLightDevTableAdapters.taRKSVIVNRMaster taRKSVIVNRMaster
        {
            get { return m_taIVNRMaster; }
            set { m_taIVNRMaster = value; }
        }

        private dsRKSVLightDevTableAdapters.taRKSVKassa m_taKassa = new dsRKSVLightDevTableAdapters.taRKSVKassa();
        public dsRKSVLightDevTableAdapters.taRKSVKassa taRKSVKassa
        {
            get { return m_taKassa; }
            set { m_taKassa = value; }
        }

        private dsRKSVLightDevTableAdapters.taRKSVUsers m_taUsers = new dsRKSVLightDevTableAdapters.taRKSVUsers();
        public dsRKSVLightDevTableAdapters.taRKSVUsers taRKSVUsers
        {
            get { return m_taUsers; }
            set { m_taUsers = value; }
        }


        private dsRKSVLightDevTableAdapters.taRKSVCards m_taCards = new dsRKSVLightDevTableAdapters.taRKSVCards();
        public dsRKSVLightDevTableAdapters.taRKSVCards taRKSVCards
        {
            get { return m_taCards; }
            set { m_taCards = value; }
        }

        private dsRKSVLightDevTableAdapters.taRKSVCompanies m_taCompanies = new dsRKSVLightDevTableAdapters.taRKSVCompanies();
        public dsRKSVLightDevTableAdapters.taRKSVCompanies taRKSVCompanies
        {
            get { return m_taCompanies; }
            set { m_taCompanies = value; }
        }

        private dsRKSVLightDevTableAdapters.taDBVersion m_taDBVersion = new dsRKSVLightDevTableAdapters.taDBVersion();
        public dsRKSVLightDevTableAdapters.taDBVersion taDBVersion
        {
            get { return m_taDBVersion; }
            set { m_taDBVersion = value; }
        }

        private dsRKSVLightDevTableAdapters.taRKSVRechnung m_taRKSVRechnung = new dsRKSVLightDevTableAdapters.taRKSVRechnung();
        public dsRKSVLightDevTableAdapters.taRKSVRechnung taRKSVRechnung
        {
            get { return m_taRKSVRechnung; }
            set { m_taRKSVRechnung = value; }
        }


        /// <summary>
        /// Points all seven adapters at the shared connection, the same assignments
        /// MakeSqlConnection makes after a password match.
        /// </summary>
        private void SetConnections()
        {
            m_taIVNRMaster.Connection = m_sqlconnection;
            m_taKassa.Connection = m_sqlconnection;
            m_taUsers.Connection = m_sqlconnection;
            m_taCards.Connection = m_sqlconnection;
            m_taCompanies.Connection = m_sqlconnection;
            m_taDBVersion.Connection = m_sqlconnection;
            m_taRKSVRechnung.Connection = m_sqlconnection;
        }

        public RKSVLightDB()
        {

        }

        /// <summary>
        /// Logs in by opening the connection and checking the password; on success the user's IVNRs
        /// and role flags go back through the ref credentials. Result codes: 1 wrong password; 2
        /// failure during lookup or hashing, including an unknown username, where First throws; 3
        /// failure building the connection, opening it or filling the users table.
        /// </summary>
        public RetVal MakeSqlConnection( ref DBUserCredentials credentials)
        {
            // Only a template: Initial Catalog and Data Source are overwritten from the
            // credentials, while Integrated Security=True stays, so SQL Server sees the process's
            // Windows identity, not the user's password.
            string sConnection = @"Data Source=.\SQLEXPRESS;Initial Catalog=RKSVLightDev;Integrated Security=True";
            var builder = new SqlConnectionStringBuilder(sConnection);
            builder.InitialCatalog = credentials.Database;
            builder.DataSource = credentials.Server;
            RetVal ret;

            try
            {
                // The field is set before the password check, so it keeps the opened connection
                // even when the login then fails.
                m_sqlconnection = new SqlConnection(builder.ConnectionString);
                m_sqlconnection.Open();

                dsRKSVLightDev.dtRKSVUsersDataTable dt_users = new dsRKSVLightDev.dtRKSVUsersDataTable();
                dsRKSVLightDevTableAdapters.taRKSVUsers ta_users = new dsRKSVLightDevTableAdapters.taRKSVUsers();
                ta_users.Connection = m_sqlconnection;
                // Every user row is loaded into a local table and matched in memory, not through a
                // filtered SQL query.
                ta_users.Fill(dt_users);

                try
                {

                    // Both sides are upper-cased, so "admin" and "Admin" find the same row; when
                    // several rows match, only the first is used.
                    string n = credentials.Username.ToUpper();
                    var irow = dt_users.Where<dsRKSVLightDev.dtRKSVUsersRow>(x => x.Username.ToUpper() == n);

                    SHA256 shaM = SHA256.Create();

                    // PasswordSHA2 must hold Base64 of the SHA-256 of the UTF-8 password bytes, a
                    // 44-character string for the 32-byte hash; a null password makes GetBytes
                    // throw, giving code 2.
                    string hashTemp = Convert.ToBase64String(shaM.ComputeHash(Encoding.UTF8.GetBytes(credentials.Password)));
                    if (irow.First().PasswordSHA2 == hashTemp)
                    {
                        credentials.UserIVNR = irow.First().UIVNR;
                        credentials.CompanyIVNR = irow.First().CompanyIVNR;
                        credentials.IsAdmin = irow.First().IsAdmin;
                        credentials.IsUser = irow.First().IsUser;
                        credentials.IsKeyAdmin = irow.First().IsKeyAdmin;

                        // Reached only on a password match, so after a wrong password the adapters
                        // keep whatever connection they had before.
                        ta_users.Connection = m_sqlconnection;
                        m_taIVNRMaster.Connection = m_sqlconnection;
                        m_taCards.Connection = m_sqlconnection;
                        m_taCompanies.Connection = m_sqlconnection;
                        m_taDBVersion.Connection = m_sqlconnection;
                        m_taKassa.Connection = m_sqlconnection;
                        m_taRKSVRechnung.Connection = m_sqlconnection;
                        m_taUsers.Connection = m_sqlconnection;

                        ret = RetVal.OK();
                    }
                    else
                    {
                        ret = RetVal.Error("bad password", 1);
                    }
                }
                catch (Exception ex)
                {
                    ret = RetVal.Error(ex.Message, 2);
                }
            }
            catch (Exception ex)
            {
                ret = RetVal.Error(ex.Message, 3);
            }
            return ret;
        }
        /// <summary>
        /// Needs an earlier MakeSqlConnection, since the field is null until then.
        /// </summary>
        public void Logout()
        {
            m_sqlconnection.Close();
        }

        /// <summary>
        /// Returns the current nextivnr for tabname and stores it plus one: a stored 41 returns 41
        /// and leaves 42. Serializable isolation keeps the read rows locked until commit, so two
        /// callers for the same tabname do not both get one number; a caller that loses out can get
        /// -1. Any failure rolls back and returns -1, including no row for tabname, where the null
        /// scalar cannot be unboxed to long.
        /// </summary>
        public long GetNextIVNR(string tabname)
        {
            SqlTransaction transaction = m_sqlconnection.BeginTransaction(IsolationLevel.Serializable);
            long retVal = 0;
            long IDIVNR = 0;
            try
            {
                SqlCommand command = new SqlCommand("select nextivnr from dbo.rksvivnrmaster where tabname = @tabname", m_sqlconnection, transaction);
                // A null table name is sent as an empty string, not DBNull.
                command.Parameters.AddWithValue("@tabname", (object)tabname ?? string.Empty);
                long lastIVNR = (long)command.ExecuteScalar();

                // The same command and parameter are reused to fetch the row's key, so the update
                // targets exactly that row.
                command.CommandText = "select IDIVNR from dbo.rksvivnrmaster where tabname = @tabname";
                IDIVNR = (long)command.ExecuteScalar();

                command.CommandText = "update dbo.rksvivnrmaster set nextivnr = " + (lastIVNR + 1) + " where IDIVNR = " + IDIVNR;
                command.ExecuteScalar();

                transaction.Commit();
                retVal = lastIVNR;
            }
            catch (Exception)
            {
                transaction.Rollback();
                retVal = -1;
            }
            return retVal;
        }

        /// <summary>
        /// Adds the row to the shared table and writes it through the adapter. The row must come
        /// from that same table's New…Row method; a row owned by another table makes Add throw,
        /// returned as code 1. Update sends every pending change in the table, and if it throws,
        /// the row stays in the table as added and is sent again by the next Update.
        /// </summary>
        public RetVal StoreSignedReceipt(dsRKSVLightDev.dtRKSVRechnungRow rechnung)
        {
            try
            {
                m_dsRKSVLight.dtRKSVRechnung.AdddtRKSVRechnungRow(rechnung);
                m_taRKSVRechnung.Update(m_dsRKSVLight.dtRKSVRechnung);
                return RetVal.OK();
            }
            catch (Exception ex)
            {
                return RetVal.Error(ex.Message, 1);
            }
        }

        /// <summary>
        /// A new random GUID as a 36-character hyphenated string.
        /// </summary>
        private string GenerateGuid(){
            return Guid.NewGuid().ToString();
        }

        public RetVal StoreSignedReceipt(DateTime BelegDatumUhrzeit,
            string Belegnummer,
            decimal BetragSatzBesonders,
            decimal BetragSatzNormal,
            decimal BetragSatzErmaessigt1,
            decimal BetragSatzErmaessigt2,
            decimal BetragSatzNull)
        {
            try
            {
                return RetVal.OK();
            }
            catch (Exception ex)
            {
                return RetVal.Error(ex.Message, 1);
            }
        }

        /// <summary>
        /// Same add-then-Update pattern as StoreSignedReceipt(row), on the cards table.
        /// </summary>
        public RetVal StoreNewCard(dsRKSVLightDev.dtRKSVCardsRow card)
        {
            try
            {
                m_dsRKSVLight.dtRKSVCards.AdddtRKSVCardsRow(card);
                m_taCards.Update(m_dsRKSVLight.dtRKSVCards);
                return RetVal.OK();
            }
            catch (Exception ex)
            {
                return RetVal.Error(ex.Message, 1);
            }
        }

        /// <summary>
        /// Same add-then-Update pattern, on the cash box table.
        /// </summary>
        public RetVal StoreNewCashBox(dsRKSVLightDev.dtRKSVKassaRow cashbox)
        {
            try
            {
                m_dsRKSVLight.dtRKSVKassa.AdddtRKSVKassaRow(cashbox);
                m_taKassa.Update(m_dsRKSVLight.dtRKSVKassa);
                return RetVal.OK();
            }
            catch (Exception ex)
            {
                return RetVal.Error(ex.Message, 1);
            }
        }

        /// <summary>
        /// Same pattern, on the companies table, reached through the dsRKSVLight property, which
        /// returns the same field unless a setter replaced it.
        /// </summary>
        public RetVal StoreNewCompany(dsRKSVLightDev.dtRKSVCompaniesRow company)
        {
            try
            {
                dsRKSVLight.dtRKSVCompanies.AdddtRKSVCompaniesRow(company);
                m_taCompanies.Update(dsRKSVLight.dtRKSVCompanies);
                return RetVal.OK();
            }
            catch (Exception ex)
            {
                return RetVal.Error(ex.Message, 1);
            }
        }

        /// <summary>
        /// Same pattern, on the users table.
        /// </summary>
        public RetVal StoreNewUser(dsRKSVLightDev.dtRKSVUsersRow user)
        {
            try
            {
                dsRKSVLight.dtRKSVUsers.AdddtRKSVUsersRow(user);
                m_taUsers.Update(dsRKSVLight.dtRKSVUsers);
                return RetVal.OK();
            }
            catch (Exception ex)
            {
                return RetVal.Error(ex.Message, 1);
            }
        }

        /// <summary>
        /// Fills and returns the dataset's own table, so a caller holding it sees later fills and
        /// added rows.
        /// </summary>
        public dsRKSVLightDev.dtRKSVCompaniesDataTable GetCompanies()
        {
            m_taCompanies.Fill(m_dsRKSVLight.dtRKSVCompanies);
            return m_dsRKSVLight.dtRKSVCompanies;
        }

        public dsRKSVLightDev.dtRKSVKassaDataTable GetCashBoxes()
        {
            m_taKassa.Fill(m_dsRKSVLight.dtRKSVKassa);
            return m_dsRKSVLight.dtRKSVKassa;
        }

        /// <summary>
        /// Loads rows for one company into the same table the unfiltered overload fills and
        /// returns.
        /// </summary>
        public dsRKSVLightDev.dtRKSVKassaDataTable GetCashBoxes(long companyIVNR)
        {
            m_taKassa.FillByCIVNR(m_dsRKSVLight.dtRKSVKassa, companyIVNR);
            return m_dsRKSVLight.dtRKSVKassa;
        }

        public dsRKSVLightDev.dtRKSVCardsDataTable GetCards()
        {
            m_taCards.Fill(m_dsRKSVLight.dtRKSVCards);
            return m_dsRKSVLight.dtRKSVCards;
        }

        public dsRKSVLightDev.dtRKSVRechnungDataTable GetReceipts()
        {
            m_taRKSVRechnung.Fill(m_dsRKSVLight.dtRKSVRechnung);
            return m_dsRKSVLight.dtRKSVRechnung;
        }

        /// <summary>
        /// Loads the receipts of one cash box into the same table GetReceipts() uses.
        /// </summary>
        public dsRKSVLightDev.dtRKSVRechnungDataTable GetReceipts(long KIVNR)
        {
            m_taRKSVRechnung.FillByKassaIVNR(m_dsRKSVLight.dtRKSVRechnung, KIVNR);
            return m_dsRKSVLight.dtRKSVRechnung;
        }

        /// <summary>
        /// The returned rows include the PasswordSHA2 column that MakeSqlConnection compares
        /// against.
        /// </summary>
        public dsRKSVLightDev.dtRKSVUsersDataTable GetUsers()
        {
            m_taUsers.Fill(m_dsRKSVLight.dtRKSVUsers);
            return m_dsRKSVLight.dtRKSVUsers;
        }

        public string ExportRechnungen(long kassaIVNR, DateTime von, DateTime bis)
        {
            string retVal = "";

            return retVal;
        }
    }
}
