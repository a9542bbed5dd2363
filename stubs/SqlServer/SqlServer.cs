// Stand-in for Microsoft SQL Server, which no registry serves here. A console program that listens
// on 127.0.0.1 at the port it is given and keeps one SQLite file per database name (Initial Catalog)
// in the folder it is given, a new one created from src/schema.sql (batches split on GO lines).
// It speaks TDS as System.Data.SqlClient does (no TLS: PRELOGIN answers encryption NOT_SUP), lets
// every SQL or Windows (SSPI) login in, and maps the T-SQL that QeDataNet's own statements use onto
// SQLite; a three-part name <database>.dbo.<table> (or <database>..<table>) reaches that database's
// file, attached under its name. Procedures are kept by name; their bodies run a statement a line
// (or between semicolons): EXEC(@x), SET @x = expr, RETURN expr and plain statements with the
// parameters bound.
// It is no general SQL Server: only what the library's calls need.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer.exe PORT DATA_FOLDER");
                return 2;
            }
            TcpListener listener = Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("SQL Server stand-in listening on " + listener.LocalEndpoint);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        // Listens on 127.0.0.1:port (0 takes a free port: see LocalEndpoint) and serves each connection on a thread of its own.
        public static TcpListener Start(int port, string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new Session(client, dataFolder).Run()) { IsBackground = true }.Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
            return listener;
        }
    }

    class Column
    {
        public string Name;
        public byte Type;      // TDS type: 0x26 INTN, 0x68 BITN, 0x6D FLTN, 0x6F DATETIMN, 0xE7 NVARCHAR, 0xA5 BIGVARBINARY
        public int Length;     // INTN size, or the byte length of a string or binary column; -1 for (max)
        public ushort Flags = 1;  // nullable
        public int Table;      // browse mode: 1-based number of its base table, 0 for an expression
        public string BaseName;
        public bool Key;
    }

    class Session
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };  // SQL_Latin1_General_CP1_CI_AS
        static readonly Encoding Ansi = Encoding.GetEncoding(1252);
        static readonly object CreateLock = new object();

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly string dataFolder;
        readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        SqliteConnection db;
        string database;
        int packetSize = 4096;
        bool fmtOnly, browse;
        MemoryStream reply = new MemoryStream();
        BinaryWriter w;

        public Session(TcpClient client, string dataFolder)
        {
            this.client = client;
            this.dataFolder = dataFolder;
            stream = client?.GetStream();
            w = new BinaryWriter(reply, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] message;
                while ((message = ReadMessage(out type, out status)) != null)
                {
                    // Only the FMTONLY and NO_BROWSETABLE flags are cleared on a reset request,
                    // whereas SQL Server restores the whole session to its state after login.
                    if ((status & 0x18) != 0) fmtOnly = browse = false;  // the pool resets the connection
                    switch (type)
                    {
                        case 18: PreLogin(); break;
                        case 16: Login(message); break;
                        case 1: Batch(Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message))); break;
                        case 3: Rpc(new BinaryReader(new MemoryStream(message, SkipHeaders(message), message.Length - SkipHeaders(message)), Encoding.Unicode)); break;
                        // An attention is acknowledged at once with the DONE attention bit and
                        // nothing is cancelled, because each request is answered in full before
                        // the next message is read; SQL Server stops the running request.
                        case 6: Done(0xFD, 0x20, 0); break;
                        default: Done(0xFD, 0, 0); break;
                    }
                    Send();
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                db?.Dispose();
                client.Close();
            }
        }

        byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = status = 0;
            do
            {
                if (!ReadFully(header, 8)) return null;
                type = header[0];
                status = header[1];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(body, body.Length)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        bool ReadFully(byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) return false;
            return true;
        }

        static int SkipHeaders(byte[] message)
        {
            return message.Length >= 4 ? BitConverter.ToInt32(message, 0) : 0;
        }

        void Send()
        {
            byte[] data = reply.ToArray();
            reply.SetLength(0);
            int offset = 0;
            byte id = 1;
            do
            {
                int size = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + size >= data.Length;
                byte[] packet = new byte[size + 8];
                packet[0] = 4;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = id++;
                Buffer.BlockCopy(data, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < data.Length);
        }

        // ---- login ----

        void PreLogin()
        {
            // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS, then the terminator
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write((byte)i);
                w.Write((byte)(offset >> 8)); w.Write((byte)offset);
                w.Write((byte)0); w.Write((byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] option in options) w.Write(option);
        }

        void Login(byte[] login)
        {
            uint version = BitConverter.ToUInt32(login, 4);
            packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(login, 8)));
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            // An empty database name always falls back to master, whereas SQL Server uses the
            // login's default database.
            if (database == "") database = "master";
            try
            {
                Open(database);
            }
            catch (Exception e)
            {
                Error(e.Message, 4060);
                Done(0xFD, 2, 0);
                return;
            }
            EnvChange(1, database, "master");
            w.Write((byte)0xE3); w.Write((ushort)(3 + Collation.Length)); w.Write((byte)7);
            w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0);
            EnvChange(4, packetSize.ToString(), "4096");
            string program = "Microsoft SQL Server";
            w.Write((byte)0xAD); w.Write((ushort)(10 + program.Length * 2)); w.Write((byte)1);
            // The LOGINACK echoes whatever TDS version the client sent, whereas SQL Server answers
            // with the version it agrees to.
            w.Write((byte)(version >> 24)); w.Write((byte)(version >> 16)); w.Write((byte)(version >> 8)); w.Write((byte)version);
            BVarChar(program);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Done(0xFD, 0, 0);
        }

        void EnvChange(byte type, string value, string old)
        {
            w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * (value.Length + old.Length)));
            w.Write(type); BVarChar(value); BVarChar(old);
        }

        void Open(string database)
        {
            this.database = database;
            string file = FileOf(database);
            lock (CreateLock)
            {
                // A database name with no file gets a new file built from schema.sql, whereas SQL
                // Server refuses the login with error 4060 for a database that does not exist.
                bool create = !File.Exists(file);
                db = new SqliteConnection("Data Source=" + file + ";Version=3;");
                db.Open();
                NonQuery("PRAGMA busy_timeout = 10000");
                if (!create) return;
                NonQuery("CREATE TABLE __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT)");
                string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
                foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    Statements(batch, new Dictionary<string, object>(), 0xFD);
                reply.SetLength(0);
            }
        }

        string FileOf(string database)
        {
            return Path.Combine(dataFolder, database + ".db");
        }

        void NonQuery(string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, db))
                command.ExecuteNonQuery();
        }

        // ---- requests ----

        void Batch(string sql)
        {
            try
            {
                Statements(sql, new Dictionary<string, object>(), 0xFD);
                Done(0xFD, 0, 0);
            }
            catch (Exception e)
            {
                Error(e);
                Done(0xFD, 2, 0);
            }
        }

        void Rpc(BinaryReader r)
        {
            ushort nameLength = r.ReadUInt16();
            // Of the numbered system procedures only 10, sp_executesql, is recognized. Any other
            // number becomes the name "?" and fails as an unknown procedure, whereas SQL Server
            // runs it.
            string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(r.ReadChars(nameLength));
            r.ReadUInt16();
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            List<string> outputs = new List<string>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = new string(r.ReadChars(r.ReadByte()));
                if ((r.ReadByte() & 1) != 0) outputs.Add(name);
                parameters.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int status = 0;
            try
            {
                if (procedure == "sp_executesql")
                {
                    // The second parameter, sp_executesql's list of parameter declarations, is
                    // skipped unread. Values therefore keep the types they arrived in, rather than
                    // being converted to the declared types as SQL Server does.
                    foreach (KeyValuePair<string, object> p in parameters.Skip(2)) values[p.Key] = p.Value;
                    Statements(parameters[0].Value.ToString(), values, 0xFF);
                }
                else
                {
                    status = Procedure(procedure, parameters, values);
                }
            }
            catch (Exception e)
            {
                Error(e);
                w.Write((byte)0x79); w.Write(status);
                Done(0xFE, 2, 0);
                return;
            }
            w.Write((byte)0x79); w.Write(status);
            for (int i = 0; i < outputs.Count; i++)
            {
                object value = values.ContainsKey(outputs[i]) ? values[outputs[i]] : DBNull.Value;
                // An output parameter's TDS type comes from the value it ends with, not from its
                // declared type as in SQL Server, so a NULL output goes out as nvarchar(max).
                Column column = ColumnFor(value is DBNull ? "" : value, null);
                w.Write((byte)0xAC); w.Write((ushort)parameters.FindIndex(p => p.Key == outputs[i]));
                BVarChar(outputs[i]); w.Write((byte)1); w.Write(0); w.Write((ushort)1);
                TypeInfo(column); Value(column, value);
            }
            Done(0xFE, 0, 0);
        }

        int Procedure(string name, List<KeyValuePair<string, object>> parameters, Dictionary<string, object> values)
        {
            string declared, body;
            using (SqliteCommand command = new SqliteCommand("SELECT params, body FROM __procedures WHERE name = @name", db))
            {
                command.Parameters.Add(new SqliteParameter("@name", name.Replace("dbo.", "")));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
                    declared = reader.GetString(0);
                    body = reader.GetString(1);
                }
            }
            foreach (Match m in Regex.Matches(declared, @"(@\w+)[^,=]*(=\s*('[^']*'|[^,\s]+))?"))
                values[m.Groups[1].Value] = m.Groups[3].Success ? (object)m.Groups[3].Value.Trim('\'') : DBNull.Value;
            foreach (KeyValuePair<string, object> p in parameters) values[p.Key] = p.Value;
            foreach (string line in Regex.Split(body, @"[;\r\n]+"))
            {
                string statement = line.Trim();
                Match exec = Regex.Match(statement, @"^EXEC(UTE)?\s*\(\s*(@\w+)\s*\)$", RegexOptions.IgnoreCase);
                Match set = Regex.Match(statement, @"^(SET\s+(@\w+)\s*=|RETURN\b)\s*(.*)$", RegexOptions.IgnoreCase);
                // SET NOCOUNT is skipped without effect, so statements in the procedure still
                // report their row counts, unlike SQL Server under NOCOUNT ON.
                if (statement == "" || Regex.IsMatch(statement, @"^(BEGIN|END|SET\s+NOCOUNT\b)", RegexOptions.IgnoreCase)) continue;
                if (exec.Success)
                {
                    Statements(values[exec.Groups[2].Value].ToString(), new Dictionary<string, object>(), 0xFF);
                }
                else if (set.Success)
                {
                    object value = set.Groups[3].Value == "" ? 0 : Scalar("SELECT " + set.Groups[3].Value, values);
                    if (set.Groups[2].Success) values[set.Groups[2].Value] = value;
                    else return value is DBNull ? 0 : Convert.ToInt32(value);
                }
                else
                {
                    Statement(statement, values, 0xFF);
                }
            }
            return 0;
        }

        void Statements(string batch, Dictionary<string, object> values, byte doneToken)
        {
            foreach (string statement in SplitBatch(batch))
                Statement(statement, values, doneToken);
        }

        // Runs one statement; a result set or the rows affected go to the reply, its DONE token is doneToken.
        void Statement(string sql, Dictionary<string, object> values, byte doneToken)
        {
            sql = sql.Trim();
            Match set = Regex.Match(sql, @"^SET\s+(\w+)\s+(ON|OFF)\b", RegexOptions.IgnoreCase);
            Match create = Regex.Match(sql, @"^CREATE\s+PROC(EDURE)?\s+(\[?dbo\]?\.)?\[?(\w+)\]?(.*?)\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (sql == "") return;
            if (set.Success)
            {
                bool on = set.Groups[2].Value.ToUpper() == "ON";
                // Only FMTONLY and NO_BROWSETABLE change anything. Every other SET option given ON
                // or OFF is answered as done and ignored, whereas SQL Server applies it to the
                // session.
                if (set.Groups[1].Value.ToUpper() == "FMTONLY") fmtOnly = on;
                if (set.Groups[1].Value.ToUpper() == "NO_BROWSETABLE") browse = on;
                Done(doneToken, 1, 0);
                return;
            }
            if (create.Success)
            {
                // INSERT OR REPLACE makes a second CREATE PROCEDURE with the same name replace the
                // first, whereas SQL Server fails because the object already exists.
                using (SqliteCommand command = new SqliteCommand("INSERT OR REPLACE INTO __procedures VALUES (@name, @params, @body)", db))
                {
                    command.Parameters.Add(new SqliteParameter("@name", create.Groups[3].Value));
                    command.Parameters.Add(new SqliteParameter("@params", create.Groups[4].Value.Trim().Trim('(', ')')));
                    command.Parameters.Add(new SqliteParameter("@body", create.Groups[5].Value));
                    command.ExecuteNonQuery();
                }
                Done(doneToken, 1, 0);
                return;
            }
            bool query = Regex.IsMatch(sql, @"^(SELECT|WITH)\b", RegexOptions.IgnoreCase);
            if (fmtOnly && !query)
            {
                Done(doneToken, 1, 0);
                return;
            }
            using (SqliteCommand command = Command(sql, values))
            using (SqliteDataReader reader = command.ExecuteReader(browse || fmtOnly ? CommandBehavior.KeyInfo : CommandBehavior.Default))
            {
                if (reader.FieldCount == 0)
                {
                    Done(doneToken, 0x11, Math.Max(0, reader.RecordsAffected));
                    return;
                }
                List<object[]> rows = new List<object[]>();
                while (!fmtOnly && reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                Result(reader, rows);
                Done(doneToken, 0x11, rows.Count);
            }
        }

        void Result(SqliteDataReader reader, List<object[]> rows)
        {
            DataTable schema = browse ? reader.GetSchemaTable() : null;
            List<string> tables = new List<string>();
            // VisibleFieldCount leaves out any hidden columns the reader adds, so in browse mode
            // no hidden key columns are sent, as SQL Server sends them.
            Column[] columns = new Column[reader.VisibleFieldCount];
            for (int i = 0; i < columns.Length; i++)
            {
                // A column's type comes from its declared type or else its first non-NULL value.
                // An expression column that is NULL in every row therefore goes out as
                // nvarchar(max), whereas SQL Server reports the expression's own type.
                object sample = rows.Select(row => row[i]).FirstOrDefault(v => !(v is DBNull)) ?? "";
                columns[i] = ColumnFor(sample, reader.GetDataTypeName(i));
                columns[i].Name = reader.GetName(i);
                if (schema == null || schema.Rows[i]["BaseTableName"].ToString() == "") continue;
                string table = schema.Rows[i]["BaseTableName"].ToString();
                if (!tables.Contains(table, StringComparer.OrdinalIgnoreCase)) tables.Add(table);
                columns[i].Table = tables.FindIndex(t => t.Equals(table, StringComparison.OrdinalIgnoreCase)) + 1;
                columns[i].BaseName = schema.Rows[i]["BaseColumnName"].ToString();
                columns[i].Key = true.Equals(schema.Rows[i]["IsKey"]);
                if (true.Equals(schema.Rows[i]["IsAutoIncrement"])) columns[i].Flags |= 0x10;
                else columns[i].Flags |= 0x08;  // updatable
            }

            w.Write((byte)0x81); w.Write((ushort)columns.Length);
            foreach (Column column in columns)
            {
                w.Write(0); w.Write(column.Flags);
                TypeInfo(column);
                BVarChar(column.Name);
            }
            if (schema != null)
            {
                MemoryStream names = new MemoryStream();
                BinaryWriter n = new BinaryWriter(names, Encoding.Unicode);
                foreach (string table in tables)
                {
                    n.Write((byte)1); n.Write((ushort)table.Length); n.Write(table.ToCharArray());
                }
                w.Write((byte)0xA4); w.Write((ushort)names.Length); w.Write(names.ToArray());
                names.SetLength(0);
                for (int i = 0; i < columns.Length; i++)
                {
                    bool renamed = columns[i].Table > 0 && columns[i].BaseName != columns[i].Name;
                    n.Write((byte)(i + 1)); n.Write((byte)columns[i].Table);
                    n.Write((byte)((columns[i].Table == 0 ? 0x04 : 0) | (columns[i].Key ? 0x08 : 0) | (renamed ? 0x20 : 0)));
                    if (renamed)
                    {
                        n.Write((byte)columns[i].BaseName.Length); n.Write(columns[i].BaseName.ToCharArray());
                    }
                }
                w.Write((byte)0xA5); w.Write((ushort)names.Length); w.Write(names.ToArray());
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns.Length; i++) Value(columns[i], row[i]);
            }
        }

        object Scalar(string sql, Dictionary<string, object> values)
        {
            using (SqliteCommand command = Command(sql, values))
                return command.ExecuteScalar() ?? DBNull.Value;
        }

        SqliteCommand Command(string sql, Dictionary<string, object> values)
        {
            SqliteCommand command = new SqliteCommand(Translate(OtherDatabases(sql)), db);
            foreach (Match m in Regex.Matches(command.CommandText, @"@\w+"))
                if (values.ContainsKey(m.Value) && !command.Parameters.Contains(m.Value))
                    command.Parameters.Add(new SqliteParameter(m.Value, values[m.Value] is bool ? (object)((bool)values[m.Value] ? 1 : 0) : values[m.Value]));
            return command;
        }

        // ---- T-SQL onto SQLite ----

        // <database>.dbo.<table> and <database>..<table> become <database>.<table>: that database's file,
        // created from the schema when new as a login to it would create it, is attached under its name.
        string OtherDatabases(string sql)
        {
            return Regex.Replace(sql, @"\[?(\w+)\]?\.(\[?dbo\]?)?\.\[?(\w+)\]?", m =>
            {
                string name = m.Groups[1].Value;
                if (name.Equals(database, StringComparison.OrdinalIgnoreCase)) return m.Groups[3].Value;
                if (!attached.Contains(name))
                {
                    Session creator = new Session(null, dataFolder);
                    creator.Open(name);
                    creator.db.Dispose();
                    using (SqliteCommand attach = new SqliteCommand("ATTACH DATABASE @file AS \"" + name + "\"", db))
                    {
                        attach.Parameters.Add(new SqliteParameter("@file", FileOf(name)));
                        attach.ExecuteNonQuery();
                    }
                    attached.Add(name);
                }
                return name + "." + m.Groups[3].Value;
            }, RegexOptions.IgnoreCase);
        }

        static IEnumerable<string> SplitBatch(string sql)
        {
            if (Regex.IsMatch(sql, @"^\s*CREATE\s+(PROC|TRIGGER)", RegexOptions.IgnoreCase))
                return new[] { sql };
            sql = Regex.Replace(sql, @"\s(SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\b)", ";$1", RegexOptions.IgnoreCase);  // SqlClient appends these unseparated
            List<string> statements = new List<string>();
            int start = 0;
            char quote = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '[') quote = ']';
                else if (c == ';')
                {
                    statements.Add(sql.Substring(start, i - start));
                    start = i + 1;
                }
            }
            statements.Add(sql.Substring(start));
            return statements;
        }

        static string Translate(string sql)
        {
            // SQLite's datetime gives whole seconds as text, whereas GETDATE in SQL Server returns
            // a datetime with fractional seconds.
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "datetime('now','localtime')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
            // Both become last_insert_rowid(), which gives 0 rather than NULL before any insert on
            // the connection. Like SCOPE_IDENTITY but unlike @@IDENTITY in SQL Server, it does not
            // keep a value set by an insert inside a trigger.
            sql = Regex.Replace(sql, @"@@IDENTITY|\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)(\s+NOT\s+NULL)?\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
            Match datediff;
            while ((datediff = Regex.Match(sql, @"\bDATEDIFF\s*\(\s*SECOND\s*,", RegexOptions.IgnoreCase)).Success)
            {
                int depth = 0, comma = -1, end = datediff.Index + datediff.Length;
                for (; depth >= 0; end++)
                {
                    if (sql[end] == '(') depth++;
                    else if (sql[end] == ')') depth--;
                    else if (sql[end] == ',' && depth == 0) comma = end;
                }
                string from = sql.Substring(datediff.Index + datediff.Length, comma - datediff.Index - datediff.Length);
                string to = sql.Substring(comma + 1, end - comma - 2);
                sql = sql.Substring(0, datediff.Index) + "(strftime('%s'," + to + ") - strftime('%s'," + from + "))" + sql.Substring(end);
            }
            return sql;
        }

        // ---- TDS values ----

        static Column ColumnFor(object sample, string declared)
        {
            string type = Regex.Replace((declared ?? "").ToLowerInvariant(), @"\(.*", "").Trim();
            Match size = Regex.Match(declared ?? "", @"\(\s*(\d+)");
            int length = size.Success ? int.Parse(size.Groups[1].Value) : -1;
            if (type == "")
                type = sample is long || sample is int ? (Convert.ToInt64(sample) == (int)Convert.ToInt64(sample) ? "int" : "bigint")
                    : sample is double ? "float" : sample is byte[] ? "varbinary" : sample is bool ? "bit" : sample is DateTime ? "datetime" : "nvarchar";
            switch (type)
            {
                case "int": case "integer": case "smallint": case "tinyint": return new Column { Type = 0x26, Length = 4 };
                case "bigint": return new Column { Type = 0x26, Length = 8 };
                case "bit": return new Column { Type = 0x68, Length = 1 };
                // Decimal, numeric and money values go out as 8-byte floats and so lose exactness,
                // whereas SQL Server sends them in their own exact types; smallint and tinyint
                // likewise go out as 4-byte int.
                case "float": case "real": case "double": case "decimal": case "numeric": case "money": return new Column { Type = 0x6D, Length = 8 };
                case "datetime": case "date": case "smalldatetime": case "datetime2": return new Column { Type = 0x6F, Length = 8 };
                case "varbinary": case "binary": case "image": case "blob":
                    return new Column { Type = 0xA5, Length = length > 0 && length <= 8000 ? length : -1 };
                default:
                    return new Column { Type = 0xE7, Length = length > 0 && length <= 4000 ? length * 2 : -1 };
            }
        }

        void TypeInfo(Column column)
        {
            w.Write(column.Type);
            if (column.Type == 0xE7 || column.Type == 0xA5) w.Write((ushort)(column.Length < 0 ? 0xFFFF : column.Length));
            else w.Write((byte)column.Length);
            if (column.Type == 0xE7) w.Write(Collation);
        }

        void Value(Column column, object value)
        {
            bool isNull = value == null || value is DBNull;
            switch (column.Type)
            {
                case 0x26:
                    w.Write((byte)(isNull ? 0 : column.Length));
                    if (isNull) return;
                    if (column.Length == 4) w.Write(Convert.ToInt32(value)); else w.Write(Convert.ToInt64(value));
                    return;
                case 0x68:
                    w.Write((byte)(isNull ? 0 : 1));
                    if (!isNull) w.Write((byte)(Convert.ToBoolean(value) ? 1 : 0));
                    return;
                case 0x6D:
                    w.Write((byte)(isNull ? 0 : 8));
                    if (!isNull) w.Write(Convert.ToDouble(value));
                    return;
                case 0x6F:
                    w.Write((byte)(isNull ? 0 : 8));
                    if (isNull) return;
                    DateTime date = value is DateTime ? (DateTime)value : DateTime.Parse(value.ToString());
                    w.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Min(25919999, Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3)));
                    return;
            }
            byte[] data = isNull ? null : column.Type == 0xA5 ? (value as byte[] ?? Encoding.UTF8.GetBytes(value.ToString()))
                : Encoding.Unicode.GetBytes(value is bool ? ((bool)value ? "1" : "0") : value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value));
            if (column.Length >= 0)
            {
                w.Write((ushort)(isNull ? 0xFFFF : data.Length));
                if (!isNull) w.Write(data);
                return;
            }
            w.Write(isNull ? ulong.MaxValue : (ulong)data.Length);
            if (isNull) return;
            if (data.Length > 0)
            {
                w.Write(data.Length); w.Write(data);
            }
            w.Write(0);
        }

        object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E:
                    {
                        r.ReadByte();
                        int length = r.ReadByte();
                        if (length == 0) return DBNull.Value;
                        if (type == 0x68) return r.ReadByte() != 0;
                        if (type == 0x6D) return length == 8 ? r.ReadDouble() : r.ReadSingle();
                        if (type == 0x6F)
                            return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() / 0.3);
                        if (type == 0x6E) return length == 8 ? ((decimal)r.ReadInt32() * 4294967296m + r.ReadUInt32()) / 10000m : r.ReadInt32() / 10000m;
                        return length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : (object)r.ReadInt64();
                    }
                case 0x6A: case 0x6C:
                    {
                        r.ReadByte(); r.ReadByte();
                        byte scale = r.ReadByte();
                        int length = r.ReadByte();
                        if (length == 0) return DBNull.Value;
                        bool positive = r.ReadByte() == 1;
                        byte[] magnitude = r.ReadBytes(length - 1);
                        decimal result = 0;
                        for (int i = magnitude.Length - 1; i >= 0; i--) result = result * 256 + magnitude[i];
                        for (int i = 0; i < scale; i++) result /= 10;
                        return positive ? result : -result;
                    }
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
                    {
                        ushort max = r.ReadUInt16();
                        bool text = type != 0xA5 && type != 0xAD;
                        if (text) r.ReadBytes(5);
                        byte[] data;
                        if (max == 0xFFFF)
                        {
                            ulong total = r.ReadUInt64();
                            if (total == ulong.MaxValue) return DBNull.Value;
                            MemoryStream chunks = new MemoryStream();
                            for (int chunk; (chunk = r.ReadInt32()) > 0;) chunks.Write(r.ReadBytes(chunk), 0, chunk);
                            data = chunks.ToArray();
                        }
                        else
                        {
                            ushort length = r.ReadUInt16();
                            if (length == 0xFFFF) return DBNull.Value;
                            data = r.ReadBytes(length);
                        }
                        if (!text) return data;
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Ansi.GetString(data);
                    }
                default:
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2") + " is not supported by the stand-in");
            }
        }

        // ---- tokens ----

        void BVarChar(string s)
        {
            w.Write((byte)s.Length); w.Write(s.ToCharArray());
        }

        void Done(byte token, ushort status, long count)
        {
            w.Write(token); w.Write(status); w.Write((ushort)0xC1); w.Write(count);
        }

        void Error(Exception e)
        {
            // SQLite's own message follows the provider's stock line
            string message = e.Message;
            if (e is SqliteException && message.Contains("\n")) message = message.Substring(message.IndexOf('\n') + 1).Trim();
            Error(message, 50000);
        }

        void Error(string message, int number)
        {
            string server = "QEDATANET-STANDIN";
            w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(number); w.Write((byte)1); w.Write((byte)16);
            w.Write((ushort)message.Length); w.Write(message.ToCharArray());
            BVarChar(server); w.Write((byte)0); w.Write(1);
        }
    }
}
