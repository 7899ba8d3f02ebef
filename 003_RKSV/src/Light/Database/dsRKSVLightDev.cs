/*
 * Builds a DataSet of five tables in code. Each table class passes its database table name, a row
 * factory and its column list to the shared generic base, and each row class reads its columns by
 * name with a cast. The base's NewRowFromBuilder hook makes NewRow and every fill create the typed
 * row classes. A fill through a SqlDataAdapter with its default MissingSchemaAction.Add also adds
 * any result columns not declared here.
 */
using System;
using System.Data;

namespace RKSV.Light.Database
{
    /// <summary>
    /// Typed data set of the RKSV Light database, with the tables and columns that RKSVLightDB and
    /// RKSVLight read.
    /// </summary>
    public class dsRKSVLightDev : DataSet
    {
        /// <summary>
        /// Each property is assigned inside its Tables.Add call, so the property and the set's
        /// table are the same object.
        /// </summary>
        public dsRKSVLightDev()
        {
            DataSetName = "dsRKSVLightDev";
            Tables.Add(dtRKSVCompanies = new dtRKSVCompaniesDataTable());
            Tables.Add(dtRKSVKassa = new dtRKSVKassaDataTable());
            Tables.Add(dtRKSVCards = new dtRKSVCardsDataTable());
            Tables.Add(dtRKSVUsers = new dtRKSVUsersDataTable());
            Tables.Add(dtRKSVRechnung = new dtRKSVRechnungDataTable());
        }

        public dtRKSVCompaniesDataTable dtRKSVCompanies { get; private set; }
        public dtRKSVKassaDataTable dtRKSVKassa { get; private set; }
        public dtRKSVCardsDataTable dtRKSVCards { get; private set; }
        public dtRKSVUsersDataTable dtRKSVUsers { get; private set; }
        public dtRKSVRechnungDataTable dtRKSVRechnung { get; private set; }

        /// <summary>
        /// A table of typed rows, named as the database table that fills it.
        /// </summary>
        public abstract class RKSVDataTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            /// <summary>
            /// Called for every new row; it must wrap the builder in a TRow, or the typed access
            /// and the row casts fail.
            /// </summary>
            private readonly Func<DataRowBuilder, TRow> m_newRow;

            /// <summary>
            /// Columns are added in the listed order with their CLR types. A fill maps result
            /// columns by name, so a listed column that the query does not return stays DBNull.
            /// </summary>
            protected RKSVDataTable(string tableName, Func<DataRowBuilder, TRow> newRow, params Tuple<string, Type>[] columns)
            {
                TableName = tableName;
                m_newRow = newRow;
                foreach (var column in columns)
                    Columns.Add(column.Item1, column.Item2);
            }

            /// <summary>
            /// DataTable calls this from NewRow and while filling or loading, which is what makes
            /// every row of the table a TRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return m_newRow(builder);
            }

            /// <summary>
            /// DataTable uses this type when it creates arrays of rows, so it must match the type
            /// the row factory returns.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(TRow);
            }
        }

        /// <summary>
        /// No columns are declared here, so the table has no schema until a fill adds the SQL
        /// table's columns.
        /// </summary>
        public class dtRKSVCompaniesDataTable : RKSVDataTable<dtRKSVCompaniesRow>
        {
            public dtRKSVCompaniesDataTable()
                : base("RKSVCompanies", b => new dtRKSVCompaniesRow(b))
            {
            }

            /// <summary>
            /// Takes a row made by this table's NewRow; Rows.Add throws for a row that already
            /// belongs to another table.
            /// </summary>
            public void AdddtRKSVCompaniesRow(dtRKSVCompaniesRow row)
            {
                Rows.Add(row);
            }
        }

        public class dtRKSVKassaDataTable : RKSVDataTable<dtRKSVKassaRow>
        {
            /// <summary>
            /// FillByCIVNR filters on CompanyIVNR, which this table does not declare, so that
            /// column arrives only through the fill.
            /// </summary>
            public dtRKSVKassaDataTable()
                : base("RKSVKassa", b => new dtRKSVKassaRow(b), Tuple.Create("KIVNR", typeof(long)), Tuple.Create("CardIVNR", typeof(long)))
            {
            }

            public void AdddtRKSVKassaRow(dtRKSVKassaRow row)
            {
                Rows.Add(row);
            }
        }

        public class dtRKSVCardsDataTable : RKSVDataTable<dtRKSVCardsRow>
        {
            public dtRKSVCardsDataTable()
                : base("RKSVCards", b => new dtRKSVCardsRow(b), Tuple.Create("CAIVNR", typeof(long)),
                       Tuple.Create("CardPublicBlob", typeof(string)), Tuple.Create("CertCompleteChain", typeof(string)))
            {
            }

            public void AdddtRKSVCardsRow(dtRKSVCardsRow row)
            {
                Rows.Add(row);
            }
        }

        public class dtRKSVUsersDataTable : RKSVDataTable<dtRKSVUsersRow>
        {
            /// <summary>
            /// Seven columns, with the three role flags as bool; a NULL in any of them cannot be
            /// read through the row's typed property.
            /// </summary>
            public dtRKSVUsersDataTable()
                : base("RKSVUsers", b => new dtRKSVUsersRow(b), Tuple.Create("UIVNR", typeof(long)), Tuple.Create("CompanyIVNR", typeof(long)),
                       Tuple.Create("Username", typeof(string)), Tuple.Create("PasswordSHA2", typeof(string)),
                       Tuple.Create("IsAdmin", typeof(bool)), Tuple.Create("IsUser", typeof(bool)), Tuple.Create("IsKeyAdmin", typeof(bool)))
            {
            }

            public void AdddtRKSVUsersRow(dtRKSVUsersRow row)
            {
                Rows.Add(row);
            }
        }

        public class dtRKSVRechnungDataTable : RKSVDataTable<dtRKSVRechnungRow>
        {
            /// <summary>
            /// FillByKassaIVNR filters on KIVNR, which this table does not declare, so that column
            /// arrives only through the fill.
            /// </summary>
            public dtRKSVRechnungDataTable()
                : base("RKSVRechnung", b => new dtRKSVRechnungRow(b), Tuple.Create("ReDatum", typeof(DateTime)), Tuple.Create("JWSToken", typeof(string)))
            {
            }

            public void AdddtRKSVRechnungRow(dtRKSVRechnungRow row)
            {
                Rows.Add(row);
            }
        }

        public class dtRKSVCompaniesRow : DataRow
        {
            /// <summary>
            /// The constructor is internal, so code outside the assembly gets rows only through the
            /// table, by NewRow or a fill.
            /// </summary>
            internal dtRKSVCompaniesRow(DataRowBuilder builder) : base(builder)
            {
            }
        }

        public class dtRKSVKassaRow : DataRow
        {
            internal dtRKSVKassaRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Each getter casts the stored object, so a DBNull value, from a database NULL or a
            /// column no fill supplied, throws InvalidCastException. There are no setters, so
            /// values are written through the indexer.
            /// </summary>
            public long KIVNR { get { return (long)this["KIVNR"]; } }
            public long CardIVNR { get { return (long)this["CardIVNR"]; } }
        }

        public class dtRKSVCardsRow : DataRow
        {
            internal dtRKSVCardsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public long CAIVNR { get { return (long)this["CAIVNR"]; } }
            public string CardPublicBlob { get { return (string)this["CardPublicBlob"]; } }
            public string CertCompleteChain { get { return (string)this["CertCompleteChain"]; } }
        }

        public class dtRKSVUsersRow : DataRow
        {
            internal dtRKSVUsersRow(DataRowBuilder builder) : base(builder)
            {
            }

            public long UIVNR { get { return (long)this["UIVNR"]; } }
            public long CompanyIVNR { get { return (long)this["CompanyIVNR"]; } }
            public string Username { get { return (string)this["Username"]; } }
            public string PasswordSHA2 { get { return (string)this["PasswordSHA2"]; } }
            public bool IsAdmin { get { return (bool)this["IsAdmin"]; } }
            public bool IsUser { get { return (bool)this["IsUser"]; } }
            public bool IsKeyAdmin { get { return (bool)this["IsKeyAdmin"]; } }
        }

        public class dtRKSVRechnungRow : DataRow
        {
            internal dtRKSVRechnungRow(DataRowBuilder builder) : base(builder)
            {
            }

            public DateTime ReDatum { get { return (DateTime)this["ReDatum"]; } }
            public string JWSToken { get { return (string)this["JWSToken"]; } }
        }
    }
}
