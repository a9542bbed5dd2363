// Stand-in for the Windows ADO COM library (ADODB), which has no COM to run on here.
// Only the members QeDataNet calls: a Recordset is filled through System.Data.SqlClient
// into client-side rows, which Update changes in memory.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace ADODB
{
    public enum CursorLocationEnum { adUseServer = 2, adUseClient = 3 }

    public enum CursorTypeEnum { adOpenForwardOnly = 0, adOpenKeyset = 1, adOpenDynamic = 2, adOpenStatic = 3 }

    public enum LockTypeEnum { adLockReadOnly = 1, adLockPessimistic = 2, adLockOptimistic = 3, adLockBatchOptimistic = 4 }

    public class Connection
    {
        public int CommandTimeout { get; set; } = 30;
        internal SqlConnection SqlConnection;

        /// <summary>
        /// UserID, Password and Options are ignored here, whereas ADO logs in with the two
        /// credentials given.
        /// </summary>
        public void Open(string ConnectionString, string UserID, string Password, int Options)
        {
            // OLE DB names its provider; SqlClient knows only the SQL Server part.
            SqlConnection = new SqlConnection(Regex.Replace(ConnectionString, @"Provider\s*=[^;]*;?", "", RegexOptions.IgnoreCase));
            SqlConnection.Open();
        }

        public void Close()
        {
            SqlConnection?.Close();
        }
    }

    public class Recordset
    {
        private DataTable table = new DataTable();
        private int position;

        public CursorLocationEnum CursorLocation { get; set; }
        public object ActiveConnection { get; set; }
        public Fields Fields { get; private set; }
        public bool EOF => position >= table.Rows.Count;

        public Recordset()
        {
            Fields = new Fields(this);
        }

        /// <summary>
        /// CursorType, LockType, Options and the CursorLocation property have no effect here, and
        /// ActiveConnection must be a Connection, whereas ADO also takes a connection string.
        /// </summary>
        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options)
        {
            Connection connection = (Connection)ActiveConnection;
            SqlCommand command = new SqlCommand(Source.ToString(), connection.SqlConnection);
            command.CommandTimeout = connection.CommandTimeout;
            table = new DataTable();
            new SqlDataAdapter(command).Fill(table);
            position = 0;
        }

        /// <summary>
        /// Moving past EOF raises nothing here, whereas ADO raises an error when MoveNext is called
        /// with EOF already true.
        /// </summary>
        public void MoveNext()
        {
            position++;
        }

        public void MoveFirst()
        {
            position = 0;
        }

        public void Update(object Fields, object Values)
        {
            CurrentRow[this.Fields[Fields].Name] = Values;
        }

        internal DataTable Table => table;

        internal DataRow CurrentRow
        {
            get
            {
                if (EOF) throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted.");
                return table.Rows[position];
            }
        }
    }

    public class Fields
    {
        private readonly Recordset recordset;

        internal Fields(Recordset recordset)
        {
            this.recordset = recordset;
        }

        public int Count => recordset.Table.Columns.Count;

        public Field this[object Index]
        {
            get
            {
                DataColumnCollection columns = recordset.Table.Columns;
                DataColumn column = Index is int ? columns[(int)Index] : columns[Index.ToString()];
                if (column == null)
                    throw new IndexOutOfRangeException("Item cannot be found in the collection corresponding to the requested name or ordinal.");
                return new Field(recordset, column);
            }
        }
    }

    public class Field
    {
        private readonly Recordset recordset;
        private readonly DataColumn column;

        internal Field(Recordset recordset, DataColumn column)
        {
            this.recordset = recordset;
            this.column = column;
        }

        public string Name => column.ColumnName;

        public object Value => recordset.CurrentRow[column];
    }
}
