/*
 * Holds one table, AvaliableClients, with a single string column ClientIP, and an adapter that
 * fills it from the Computers table of the SQLite database. Fill opens its own connection through
 * DataControl.OpenConnection and selects only rows whose IsOld is 0, in ClientIP order. It returns
 * the row count from the adapter.
 */
using System.ComponentModel;
using System.Data;
using Mono.Data.Sqlite;

namespace RALLAZO
{
    /// <summary>
    /// Typed data set behind the list of active computers.
    /// </summary>
    public class ArpClientDataSet : DataSet
    {
        private AvaliableClientsDataTable tableAvaliableClients = new AvaliableClientsDataTable();

        public ArpClientDataSet()
        {
            Tables.Add(tableAvaliableClients);
        }

        public AvaliableClientsDataTable AvaliableClients
        {
            get { return tableAvaliableClients; }
        }

        public class AvaliableClientsDataTable : DataTable
        {
            public AvaliableClientsDataTable() : base("AvaliableClients")
            {
                Columns.Add("ClientIP", typeof(string));
            }
        }
    }
}

namespace RALLAZO.ArpClientDataSetTableAdapters
{
    public class AvaliableClientsTableAdapter : Component
    {
        private bool clearBeforeFill = true;
        public bool ClearBeforeFill
        {
            get { return clearBeforeFill; }
            set { clearBeforeFill = value; }
        }

        /// <summary>
        /// Fills the table with the IPs of the computers that are not old.
        /// </summary>
        public int Fill(ArpClientDataSet.AvaliableClientsDataTable dataTable)
        {
            using (SqliteConnection conn = DataControl.OpenConnection())
            using (SqliteDataAdapter adapter = new SqliteDataAdapter("SELECT ClientIP FROM Computers WHERE IsOld = 0 ORDER BY ClientIP", conn))
            {
                // When ClearBeforeFill is false, new rows are added to what the table already
                // holds, and the table has no key to merge them, so two fills of three active
                // computers leave six rows.
                if (clearBeforeFill)
                {
                    dataTable.Clear();
                }
                return adapter.Fill(dataTable);
            }
        }
    }
}
