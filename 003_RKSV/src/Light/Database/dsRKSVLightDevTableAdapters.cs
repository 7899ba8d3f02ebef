/*
 * Each adapter class only names its SQL table. The base builds "select * from dbo.<table>" once
 * and uses it both for filling and, through SqlCommandBuilder, to derive the insert, update and
 * delete commands. Connection must be set before any call, and each call creates and disposes its
 * own SqlDataAdapter.
 */
using System.Data;
using System.Data.SqlClient;

namespace RKSV.Light.Database.dsRKSVLightDevTableAdapters
{
    /// <summary>
    /// Fills and updates one table of dsRKSVLightDev from the SQL Server table of the same name.
    /// </summary>
    public abstract class RKSVTableAdapter
    {
        private readonly string m_selectCommand;

        protected RKSVTableAdapter(string tableName)
        {
            m_selectCommand = "select * from dbo." + tableName;
        }

        public SqlConnection Connection { get; set; }

        public int Fill(DataTable table)
        {
            return FillWhere(table, null, null, 0);
        }

        /// <summary>
        /// Writes the table's added, changed and deleted rows back, with parameterised commands.
        /// </summary>
        public int Update(DataTable table)
        {
            // SqlCommandBuilder reads the select's schema to generate the commands. For changed or
            // deleted rows this needs a key column, and without one Update throws.
            using (var adapter = new SqlDataAdapter(m_selectCommand, Connection))
            using (new SqlCommandBuilder(adapter))
            {
                return adapter.Update(table);
            }
        }

        protected int FillWhere(DataTable table, string column, string parameter, long value)
        {
            using (var command = new SqlCommand(m_selectCommand, Connection))
            using (var adapter = new SqlDataAdapter(command))
            {
                if (column != null)
                {
                    command.CommandText += " where " + column + " = " + parameter;
                    command.Parameters.AddWithValue(parameter, value);
                }
                // Clearing first leaves only this query's rows in the table; Fill returns the
                // number of rows added.
                table.Clear();
                return adapter.Fill(table);
            }
        }
    }

    public class taRKSVIVNRMaster : RKSVTableAdapter
    {
        public taRKSVIVNRMaster() : base("RKSVIVNRMaster") { }
    }

    public class taDBVersion : RKSVTableAdapter
    {
        public taDBVersion() : base("DBVersion") { }
    }

    public class taRKSVUsers : RKSVTableAdapter
    {
        public taRKSVUsers() : base("RKSVUsers") { }
    }

    public class taRKSVCards : RKSVTableAdapter
    {
        public taRKSVCards() : base("RKSVCards") { }
    }

    public class taRKSVCompanies : RKSVTableAdapter
    {
        public taRKSVCompanies() : base("RKSVCompanies") { }
    }

    public class taRKSVKassa : RKSVTableAdapter
    {
        public taRKSVKassa() : base("RKSVKassa") { }

        public int FillByCIVNR(DataTable table, long companyIVNR)
        {
            return FillWhere(table, "CompanyIVNR", "@CIVNR", companyIVNR);
        }
    }

    public class taRKSVRechnung : RKSVTableAdapter
    {
        public taRKSVRechnung() : base("RKSVRechnung") { }

        public int FillByKassaIVNR(DataTable table, long kassaIVNR)
        {
            return FillWhere(table, "KIVNR", "@KIVNR", kassaIVNR);
        }
    }
}
