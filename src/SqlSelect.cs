/*
 * Runs SQL Server reads and writes for callers, through SqlClient or ADODB. Initialize builds the
 * connection string kept in sConnection. Most later calls reuse that string, or build one with
 * GetConnectString when it is still empty. Before a statement runs, quoted ss_no and password
 * literals in its text are replaced by AES hex, and 32-character ss_no values read back are
 * decrypted; the ss_no step runs only when ifEncrypt reads a flag from sysmsl3. The _Audit
 * variants snapshot the target rows before an UPDATE or DELETE, run the statement, then write rows
 * into the Audit table from the snapshot and the statement text. The class also checks file and
 * web paths, runs an external java encoder for a stored password, bulk-converts SSN columns and
 * sends email.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace QeDataNet
{
    public class SqlSelect
    {
        /// <summary>
        /// Version text reported by GetVersion.
        /// </summary>
        private const String ECHOVERSION = "4.51";
        /// <summary>
        /// Set only by InitializeSqlAuth. The single-argument members pass it on to ifEncrypt, the
        /// audit helpers and UpdateBinary.
        /// </summary>
        public String sServer;
        public String sDatabase;
        /// <summary>
        /// Empty until Initialize or the first lazy GetConnectString call fills it. Many methods
        /// test for "" to decide whether to build a string from their own server and database
        /// arguments, so once it is set those arguments no longer choose the connection.
        /// </summary>
        public String sConnection = "";
        /// <summary>
        /// Written into the connection string at build time, so a change after Initialize has no
        /// effect until Initialize runs again.
        /// </summary>
        private int iConnectTimeout = 30;
        /// <summary>
        /// Read at call time by the DataTable SimpleSelect and by SelectIntoDataSet. The other
        /// commands set their own fixed timeouts.
        /// </summary>
        private int iCommandTimeout = 300;

        /// <summary>
        /// Does no work. Initialize must run before any member that reads sConnection, sServer or
        /// sDatabase.
        /// </summary>
        public SqlSelect()
        {

        }

        /// <summary>
        /// A server value that starts with "/" is treated as a path: the two strings SQLAuthHelper
        /// returns for it replace both arguments before the connection is built. Any other value is
        /// passed straight through.
        /// </summary>
        public void Initialize(String sServer, String sDatabase)
        {
            if (sServer.StartsWith("/"))
            {
                string p = SQLAuthHelper.GetSQLauthString(sDatabase, sServer);
                string d = SQLAuthHelper.GetDatabaseString(sDatabase, sServer);

                InitializeSqlAuth(p, d);
            }
            else
            {
                InitializeSqlAuth(sServer, sDatabase);
            }
        }

        /// <summary>
        /// The timeouts are stored before delegating because InitializeSqlAuth copies
        /// iConnectTimeout into the connection string as it builds it.
        /// </summary>
        public void Initialize(String sServer, String sDatabase, int iConnectionTimeout, int iCommandTimeout)
        {
            iConnectTimeout = iConnectionTimeout;
            this.iCommandTimeout = iCommandTimeout;

            Initialize(sServer, sDatabase);
        }

        /// <summary>
        /// Builds sConnection in one of two forms. If a "^SERVER" entry can be found, it builds a
        /// SQL-login string with the "^LOGIN" and "^PASSWORD" entries from the same text. Otherwise
        /// it builds an integrated-security string, with sServer used as the data source.
        /// </summary>
        public void InitializeSqlAuth(String sServer, String sDatabase)
        {
            // The text is first decoded with Back. Back returns "" or a fixed error message when
            // the input does not decode, and neither contains "^SERVER", so the plain-text lookup
            // below then takes over.
            String loOtherData = Back(sServer);
            String lcServer = QueryOtherData(loOtherData, "SERVER");
            if (!(lcServer.Trim().Length > 0))
            {
                // loOtherData is switched as well, so LOGIN and PASSWORD are read from the same
                // text in which SERVER was found.
                lcServer = QueryOtherData(sServer, "SERVER");
                loOtherData = sServer;
            }

            String lcConnectionString = "";
            // Example: plain text "^SERVER=db1^LOGIN=u^PASSWORD=p" gives Data Source=db1, User
            // ID=u and Password=p, plus the catalog and iConnectTimeout.
            if (lcServer.Trim().Length > 0)
            {
                this.sServer = lcServer.Trim();
                this.sDatabase = sDatabase;

                String lcLogin = QueryOtherData(loOtherData, "LOGIN");
                String lcPassword = QueryOtherData(loOtherData, "PASSWORD");

                // This string has no Provider= part, because SqlConnection takes it as is.
                // ifEncrypt prefixes SQLOLEDB when it hands sConnection to ADODB.
                lcConnectionString = "Persist Security Info=True;User ID=" + lcLogin + ";";
                lcConnectionString = lcConnectionString + "Password=" + lcPassword + ";";
                lcConnectionString = lcConnectionString + "Initial Catalog=" + this.sDatabase.Trim() + ";";
                lcConnectionString = lcConnectionString + "Data Source=" + this.sServer.Trim() + ";";
                lcConnectionString = lcConnectionString + "Connection Timeout=" + iConnectTimeout.ToString() + ";";
                lcConnectionString = lcConnectionString + "Connection Lifetime=0";

                sConnection = lcConnectionString;
            }
            else
            {
                // A path with no SERVER entry goes back through Initialize, which resolves it
                // through SQLAuthHelper.
                if(sServer.StartsWith("/"))
                {
                    Initialize(sServer, sDatabase);
                }
                else
                {
                    this.sServer = sServer;
                    this.sDatabase = sDatabase;
                    // Integrated (SSPI) security. sServer and sDatabase are used untrimmed here,
                    // unlike the SQL-login branch.
                    sConnection = "Data Source=" + sServer + ";Initial Catalog=" + sDatabase + ";Integrated Security=SSPI; Connection Timeout=" + iConnectTimeout.ToString() + "; Connection Lifetime=0";
                }
            }
            
        }

        /// <summary>
        /// Runs one statement that returns no rows. After a successful run it returns "1"; any
        /// failure surfaces as an exception once the connection has been closed. lcSrv and lcDB
        /// choose the connection only when sConnection is empty, but they are still passed to
        /// ifEncrypt on every call.
        /// </summary>
        public String ExecCommand2(String lcSrv, String lcDB, String lcSQL)
        {
            String llRet = "1";
            
            // Type 1 leaves out the Provider= prefix, because this string goes to SqlConnection
            // and not to ADODB.
            if(sConnection=="")sConnection = GetConnectString(lcSrv, lcDB, 1);
            SqlConnection loConnection = new SqlConnection(sConnection);
            
            loConnection.Open();

            try
            {
                // A match at index 0 is not counted, because the test is "> 0"; a statement that
                // begins with a keyword is unaffected.
                if (lcSQL.ToLower().IndexOf("ss_no") > 0)
                {
                    // ifEncrypt opens its own ADODB connection and reads sysmsl3 each time, so
                    // every statement that mentions ss_no costs an extra query. The dangling else
                    // binds to the update test, as the indentation shows.
                    if (ifEncrypt(lcSrv, lcDB))
                        if (lcSQL.Trim().ToLower().StartsWith("update"))
                            lcSQL = processSSN_forupdate(lcSQL);
                        else if (lcSQL.Trim().ToLower().StartsWith("insert"))
                            lcSQL = processSSN_forinsert(lcSQL);
                }
                // Password literals are rewritten only for statements on syslogin or
                // echomaster.dbo.syslogin_master, and this does not depend on ifEncrypt.
                if (lcSQL.ToLower().IndexOf("password") > 0)
                {
                    if (lcSQL.Trim().ToLower().StartsWith("update syslogin") || lcSQL.Trim().ToLower().StartsWith("update echomaster.dbo.syslogin_master"))
                        lcSQL = processPW_forupdate(lcSQL);
                    else if (lcSQL.Trim().ToLower().StartsWith("insert into syslogin") || lcSQL.Trim().ToLower().StartsWith("insert into echomaster.dbo.syslogin_master"))
                        lcSQL = processPW_forinsert(lcSQL);
                }
                SqlCommand loCommand = new SqlCommand(lcSQL, loConnection);
                // The fixed 360 seconds is used here, not iCommandTimeout.
                loCommand.CommandTimeout=360;
                loCommand.ExecuteNonQuery();
            }
            finally
            {
                if (loConnection.State == System.Data.ConnectionState.Open)
                {
                    loConnection.Close();
                }
            }

            return llRet;
        }

        /// <summary>
        /// Audited form of ExecCommand2. A failure while taking the snapshot only turns off the
        /// later audit; the statement still runs. The "0" passed on is ignored for UPDATE and
        /// DELETE, which are the only kinds that produce a snapshot.
        /// </summary>
        public String ExecCommand2_Audit(String user_init, String lcSrv, String lcDB, String lcSQL)
        {
            ADODB.Recordset preResult = null;
            String llRet = "";
            Boolean auditResult = true;
            try
            {
                // preActionAudit returns a disconnected recordset of the rows an UPDATE or DELETE
                // will touch. It returns null for anything else.
                preResult = preActionAudit(lcSQL.Trim(), lcSrv, lcDB);
            }
            catch
            {
                auditResult = false;
            }
            try
            {
                // Any exception from the statement leaves this method, so the normal post-audit
                // below is skipped.
                llRet = ExecCommand2(lcSrv, lcDB, lcSQL);

            }
            catch (Exception e)
            {
                // the database's own message: Mono's SqlException.Message repeats it after a line break
                if((e is SqlException ? ((SqlException)e).Errors[0].Message : e.Message).Trim() != "Be sure that the missing piece of information is recorded in Checklists.")
                    throw e;
                else
                {
                    // For this one database message the audit is still written before rethrowing.
                    // This call is outside a try, so an exception from the audit leaves the method
                    // instead of e.
                    postActionAudit(lcSQL.Trim(), lcSrv, lcDB, user_init, "0", preResult);
                    throw e;
                }

            }
            // The audit runs only if the snapshot step did not throw. Errors from the audit itself
            // are discarded, so a completed statement is never reported as failed because its
            // audit failed.
            if (auditResult)
            {
                try
                {
                    postActionAudit(lcSQL.Trim(), lcSrv, lcDB, user_init, "0", preResult);
                }
                catch
                {
                }
            }
            
            return llRet;
        }

        /// <summary>
        /// Uses the connection, server and database set by Initialize, with no lazy build. Unlike
        /// the overload above, the StartsWith tests here do not trim, so leading whitespace stops
        /// the rewrites.
        /// </summary>
        public void ExecCommand2(String sNonQuery)
        {

            SqlConnection oConnection = new SqlConnection(sConnection);
            
            
            // Same ss_no and password rewriting as in the three-argument overload.
            if (sNonQuery.ToLower().IndexOf("ss_no") > 0)
            {
                if (ifEncrypt(sServer, sDatabase))
                    if (sNonQuery.ToLower().StartsWith("update"))
                        sNonQuery = processSSN_forupdate(sNonQuery);
                    else if (sNonQuery.ToLower().StartsWith("insert"))
                        sNonQuery = processSSN_forinsert(sNonQuery);
            }
            if (sNonQuery.ToLower().IndexOf("password") > 0)
            {
                if (sNonQuery.ToLower().StartsWith("update syslogin") || sNonQuery.ToLower().StartsWith("update echomaster.dbo.syslogin_master"))
                    sNonQuery = processPW_forupdate(sNonQuery);
                else if (sNonQuery.ToLower().StartsWith("insert into syslogin") || sNonQuery.ToLower().StartsWith("insert into echomaster.dbo.syslogin_master"))
                    sNonQuery = processPW_forinsert(sNonQuery);
            }
            SqlCommand oCommand = new SqlCommand(sNonQuery, oConnection);
            oCommand.CommandTimeout = 360;
            // The connection is opened after the rewriting, so the rewrite's own ifEncrypt query
            // runs on a separate ADODB connection. The finally block disposes both the command and
            // the connection.
            oCommand.Connection.Open();
            try
            {
                oCommand.ExecuteNonQuery();
            }
            finally
            {
                oCommand.Dispose();
                oConnection.Close();
                oConnection.Dispose();
            }


        }

        /// <summary>
        /// Snapshot, run, then audit, as in the four-argument overload. A failure of the statement
        /// propagates at once with no audit.
        /// </summary>
        public void ExecCommand2_Audit(String user_init,String sNonQuery)
        {
            ADODB.Recordset preResult = null;
            Boolean auditResult = true;
            try
            {
                preResult = preActionAudit(sNonQuery.Trim(), sServer, sDatabase);
            }
            catch
            {
                auditResult = false;
            }
            
            // Not in a try, so an exception here skips the audit entirely.
            ExecCommand2(sNonQuery);

            if (auditResult)
            {
                try
                {
                    postActionAudit(sNonQuery.Trim(), sServer, sDatabase, user_init, "0", preResult);
                }
                catch
                {
                }
            }

        }

        /// <summary>
        /// Passes 2 and 2. Any value other than 1 selects the static cursor and batch-optimistic
        /// locking below.
        /// </summary>
        public object SimpleSelect(String lcSrv, String lcDB, String lcSelectString)
        {
            return SimpleSelect(lcSrv, lcDB, lcSelectString, 2, 2);
        }

        /// <summary>
        /// Returns a disconnected, client-side ADODB recordset. It always opens a new connection
        /// from GetConnectString type 0 (SQLOLEDB provider) and does not use sConnection. After the
        /// fetch, any ss_no values in the result that look encrypted are decrypted in place.
        /// </summary>
        public object SimpleSelect(String lcSrv, String lcDB, String lcSelectString, int liCursorType, int liLocking)
        {
            ADODB.Recordset loResult = new ADODB.Recordset();
            ADODB.Connection loConnection = new ADODB.Connection();
            loConnection.CommandTimeout=120;

            // The fixed 120-second command timeout set just above applies to this connection.
            loConnection.Open(GetConnectString(lcSrv, lcDB, 0), "", "", 0);

            try
            {
                
                // A client-side cursor is needed so the recordset can still be read, and edited
                // locally, after the connection closes in the finally block.
                loResult.CursorLocation = ADODB.CursorLocationEnum.adUseClient;
                ADODB.CursorTypeEnum loCursorType = ADODB.CursorTypeEnum.adOpenStatic;
                // Example: (1, 1) gives a forward-only, read-only cursor; (2, 2) gives a static,
                // batch-optimistic one.
                if (liCursorType == 1)
                {
                    loCursorType = ADODB.CursorTypeEnum.adOpenForwardOnly;
                }
                ADODB.LockTypeEnum loLocking = ADODB.LockTypeEnum.adLockBatchOptimistic;
                if (liLocking == 1)
                {
                    loLocking = ADODB.LockTypeEnum.adLockReadOnly;
                }

                // SELECT text has its ss_no = '...' literals encrypted, so they match values
                // stored in hex. UPDATE and INSERT text passed here is rewritten the same way as
                // in ExecCommand2.
                if (lcSelectString.ToLower().IndexOf("ss_no") > 0)
                {
                    if (ifEncrypt(lcSrv, lcDB))
                        if (lcSelectString.ToLower().StartsWith("select"))
                            lcSelectString = processSSN_forselect(lcSelectString);
                        else if (lcSelectString.ToLower().StartsWith("update"))
                            lcSelectString = processSSN_forupdate(lcSelectString);
                        else if (lcSelectString.ToLower().StartsWith("insert"))
                            lcSelectString = processSSN_forinsert(lcSelectString);
                }
                if (lcSelectString.ToLower().IndexOf("password") > 0)
                {
                    if (lcSelectString.ToLower().StartsWith("update syslogin") || lcSelectString.ToLower().StartsWith("update echomaster.dbo.syslogin_master"))
                        lcSelectString = processPW_forupdate(lcSelectString);
                    else if (lcSelectString.ToLower().StartsWith("insert into syslogin") || lcSelectString.ToLower().StartsWith("insert into echomaster.dbo.syslogin_master"))
                        lcSelectString = processPW_forinsert(lcSelectString);
                }

                // The final 0 is the Options argument, so ADO decides for itself how to read the
                // command text.
                loResult.Open(lcSelectString, loConnection, loCursorType, loLocking, 0);

            }
            finally
            {
                // Clearing ActiveConnection before closing keeps the recordset usable once the
                // connection is gone.
                loResult.ActiveConnection = null;
                loConnection.Close();
            }
            try
            {
                // Decrypts only when ss_no comes before any WHERE, that is in the select list, and
                // there is at least one row. Example: "select ss_no from patient where link=5" is
                // decrypted; "select link from patient where ss_no = '…'" is not.
                if (lcSelectString.ToLower().IndexOf("ss_no") > 0
                    && (lcSelectString.ToLower().IndexOf("where") < 0 || lcSelectString.ToLower().IndexOf("ss_no") < lcSelectString.ToLower().IndexOf("where"))
                    && !loResult.EOF)
                    if (ifEncrypt(lcSrv, lcDB))
                    {
                        HLSCryptoNet.AES enc = new HLSCryptoNet.AES();
                        while (!loResult.EOF)
                        {
                            // Only values of exactly 32 characters are treated as hex ciphertext;
                            // shorter values are left as they are.
                            if (loResult.Fields["ss_no"].Value.ToString().Trim() != ""
                                && loResult.Fields["ss_no"].Value.ToString().Length == 32)
                            {
                                String r = enc.decryptHex(loResult.Fields["ss_no"].Value.ToString().Trim());
                                // The decrypted value is written to the local client cursor only.
                                // Any exception in this loop, such as a cursor that refuses
                                // Update, is swallowed below, and the recordset is returned as far
                                // as the loop got.
                                loResult.Update("ss_no", r);

                            }
                            loResult.MoveNext();
                        }
                        // The cursor is rewound so the caller starts at the first row.
                        loResult.MoveFirst();
                    }
            }
            catch (Exception) { }

            return loResult;
        }

        /// <summary>
        /// SqlClient form of SimpleSelect. It uses sConnection and iCommandTimeout, rewrites the
        /// text the same way, then decrypts a column named ss_no wherever it appears in the result.
        /// </summary>
        public DataTable SimpleSelect(String sSqlSelect)
        {
            DataTable loResult = new DataTable();

            if (sSqlSelect.ToLower().IndexOf("ss_no") > 0)
            {
                if (ifEncrypt(sServer, sDatabase))
                    if (sSqlSelect.ToLower().StartsWith("select"))
                        sSqlSelect = processSSN_forselect(sSqlSelect);
                    else if (sSqlSelect.ToLower().StartsWith("update"))
                        sSqlSelect = processSSN_forupdate(sSqlSelect);
                    else if (sSqlSelect.ToLower().StartsWith("insert"))
                        sSqlSelect = processSSN_forinsert(sSqlSelect);
            }
            if (sSqlSelect.ToLower().IndexOf("password") > 0)
            {
                if (sSqlSelect.ToLower().StartsWith("update syslogin") || sSqlSelect.ToLower().StartsWith("update echomaster.dbo.syslogin_master"))
                    sSqlSelect = processPW_forupdate(sSqlSelect);
                else if (sSqlSelect.ToLower().StartsWith("insert into syslogin") || sSqlSelect.ToLower().StartsWith("insert into echomaster.dbo.syslogin_master"))
                    sSqlSelect = processPW_forinsert(sSqlSelect);
            }

            // Given only a connection string, the adapter opens and closes its own connection
            // during Fill.
            SqlDataAdapter myCommand = new SqlDataAdapter(sSqlSelect, sConnection);
            myCommand.SelectCommand.CommandTimeout = iCommandTimeout;
            myCommand.Fill(loResult);
            myCommand.SelectCommand.Connection.Close();
            myCommand.Dispose();

            // This form decides whether to decrypt by whether an ss_no column exists, not by where
            // ss_no sits in the text, and it may call ifEncrypt a second time.
            if (loResult.Columns.Contains("ss_no"))
            {
                if (ifEncrypt(sServer, sDatabase))
                {
                    HLSCryptoNet.AES enc = new HLSCryptoNet.AES();
                    for (int x = 0; x < loResult.Rows.Count; x++)
                    {
                        if (loResult.Rows[x]["ss_no"].ToString().Trim() != ""
                            && loResult.Rows[x]["ss_no"].ToString().Length == 32)
                        {
                            String r = enc.decryptHex(loResult.Rows[x]["ss_no"].ToString().Trim());
                            loResult.Rows[x]["ss_no"] = r;
                        }
                    }
                }
            }
            return loResult;
        }

        /// <summary>
        /// Routes the statement by its first keyword to the matching audited method, using the
        /// server and database from Initialize. Only SELECT returns rows; any other text returns an
        /// empty DataTable, and an unknown keyword does nothing at all.
        /// </summary>
        public DataTable SimpleSelect_Audit(String user_init, String sSqlSelect)
        {
            DataTable dtResult = new DataTable();

            // DELETE goes through ExecCommand2_Audit, which has the special message handling;
            // UPDATE and INSERT have their own audited paths.
            if (sSqlSelect.Trim().ToUpper().StartsWith("UPDATE"))
                UpdateTable_Audit(user_init, sServer, sDatabase, sSqlSelect);
            else if(sSqlSelect.Trim().ToUpper().StartsWith("INSERT"))
                Insert_Record_Audit(user_init, sServer, sDatabase, sSqlSelect);
            else if(sSqlSelect.Trim().ToUpper().StartsWith("DELETE"))
                ExecCommand2_Audit(user_init, sServer, sDatabase, sSqlSelect);
            else if(sSqlSelect.Trim().ToUpper().StartsWith("SELECT"))
            {
                dtResult = SimpleSelect(sSqlSelect);
            }

            return dtResult;
        }


        /// <summary>
        /// Fills the caller's DataSet and returns that same object. No ss_no or password handling
        /// is applied on this path.
        /// </summary>
        public DataSet SelectIntoDataSet(DataSet ds, String sSqlSelect, String sTableName)
        {
            SqlConnection myConnection = new SqlConnection(sConnection);

            SqlDataAdapter myCommand = new SqlDataAdapter(new SqlCommand(sSqlSelect, myConnection));
            myCommand.SelectCommand.CommandTimeout = iCommandTimeout;
            // Fill writes to a table named "Table" by default, so this mapping puts the rows into
            // sTableName; if a table of that name already exists, they are added to it.
            myCommand.TableMappings.Add("Table", sTableName);
            myCommand.Fill(ds);
            myCommand.SelectCommand.Connection.Close();
            myCommand.Dispose();
            return ds;

        }

        /// <summary>
        /// Audited form of UpdateTable for statement text. It follows the same pattern: a failed
        /// snapshot only disables the audit, and audit errors are discarded.
        /// </summary>
        public void UpdateTable_Audit(String user_init, String lcSrv, String lcDB, String lcSelectString)
        {
            ADODB.Recordset preResult = null;
            Boolean auditResult = true;

            try
            {
                preResult = preActionAudit(lcSelectString.Trim(), lcSrv, lcDB);
            }
            catch
            {
                auditResult = false;
            }

            UpdateTable(lcSrv, lcDB, lcSelectString);

            if (auditResult)
            {
                try
                {
                    postActionAudit(lcSelectString.Trim(), lcSrv, lcDB, user_init, "0", preResult);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Audited form of the DataTable UpdateTable. The audit helpers act only on text that
        /// starts with UPDATE, INSERT or DELETE, so a view query that starts with SELECT gets a
        /// null snapshot and no Audit rows.
        /// </summary>
        public DataTable UpdateTable_Audit(String user_init, String sSqlSelectView, DataTable dtAddsAndChanges, String sIdentityFieldName)
        {
            ADODB.Recordset preResult = null;

            DataTable dtResult;

            Boolean auditResult = true;

            try
            {
                // The view query, not the row changes, is what gets classified here.
                preResult = preActionAudit(sSqlSelectView.Trim(), sServer, sDatabase);
            }
            catch
            {
                auditResult = false;
            }

            dtResult = UpdateTable(sSqlSelectView, dtAddsAndChanges, sIdentityFieldName);

            if (auditResult)
            {
                try
                {
                    postActionAudit(sSqlSelectView.Trim(), sServer, sDatabase, user_init, "0", preResult);
                }
                catch
                {
                }
            }

            return dtResult;
        }

        /// <summary>
        /// Runs a statement expected to be an UPDATE. Only the update forms of the ss_no and
        /// password rewrites are applied. The connection is built lazily from lcSrv and lcDB, as in
        /// ExecCommand2.
        /// </summary>
        public void UpdateTable(String lcSrv, String lcDB, String lcSelectString)
        {
            if (sConnection == "")
                sConnection = GetConnectString(lcSrv, lcDB, 1);
            SqlConnection oConnection = new SqlConnection(sConnection);

            oConnection.Open();
            try
            {
                if (lcSelectString.ToLower().IndexOf("ss_no") > 0)
                {
                    if (ifEncrypt(lcSrv, lcDB))
                        if (lcSelectString.Trim().ToLower().StartsWith("update"))
                            lcSelectString = processSSN_forupdate(lcSelectString);
                }
                if (lcSelectString.ToLower().IndexOf("password") > 0)
                {
                    if (lcSelectString.Trim().ToLower().StartsWith("update syslogin") || lcSelectString.Trim().ToLower().StartsWith("update echomaster.dbo.syslogin_master"))
                        lcSelectString = processPW_forupdate(lcSelectString);
                }
                SqlCommand myCommand = new SqlCommand(lcSelectString, oConnection);
                myCommand.CommandTimeout = 360;
                myCommand.ExecuteNonQuery();
            }
            finally
            {
                if (oConnection.State == System.Data.ConnectionState.Open)
                {
                    oConnection.Close();
                }
            }

        }

        /// <summary>
        /// Applies rows from dtAddsAndChanges to the table behind sSqlSelectView and returns the
        /// loaded table after the write. The name "AnyNameWorks" is used only inside this method,
        /// to link FillSchema, Fill and Update.
        /// </summary>
        public DataTable UpdateTable(String sSqlSelectView, DataTable dtAddsAndChanges, String sIdentityFieldName)
        {

            DataSet myDataSet = new DataSet();
            SqlDataAdapter myDataAdapter = new SqlDataAdapter(sSqlSelectView, sConnection);
            try
            {
                // FillSchema runs first so the table carries key and column information, which
                // SqlCommandBuilder needs to generate UPDATE and DELETE commands.
                myDataAdapter.FillSchema(myDataSet, SchemaType.Mapped, "AnyNameWorks");
                myDataAdapter.Fill(myDataSet, "AnyNameWorks");
                // The builder attaches itself to the adapter it is given, and its DataAdapter
                // property returns that same adapter, now able to generate insert, update and
                // delete commands.
                myDataAdapter = new SqlCommandBuilder(myDataAdapter).DataAdapter;
                DataTable dtObject = myDataSet.Tables["AnyNameWorks"];
                // Utility.MergeDataTableChanges receives the loaded table, the incoming rows and
                // the identity column name. Update then writes whatever row states the loaded
                // table has afterwards.
                Utility.MergeDataTableChanges(dtObject, dtAddsAndChanges, sIdentityFieldName);
                myDataAdapter.Update(myDataSet, "AnyNameWorks");
                return dtObject;
            }
            finally
            {
                myDataAdapter.Dispose();
            }
        }

        public void UpdateBinary(String lcSrv, String lcDB, String lcSelectString, String sIdentifier, byte[] bFileContents)
        {
            if (sConnection == "")
                sConnection = GetConnectString(lcSrv, lcDB, 1);
            SqlConnection oConnection = new SqlConnection(sConnection);
            oConnection.Open();
            try
            {

                // The IndexOf test is case-sensitive, so "@F" does not match "@f".
                if (sIdentifier.StartsWith("@") && lcSelectString.IndexOf(sIdentifier) > -1)
                {
                    SqlCommand myCommand = new SqlCommand();
                    myCommand.Connection = oConnection;
                    myCommand.CommandText = lcSelectString;

                    // AddWithValue infers the SQL type from the byte array.
                    myCommand.Parameters.AddWithValue(sIdentifier, bFileContents);
                    myCommand.CommandTimeout = 360;
                    myCommand.ExecuteNonQuery();
                }


            }
            finally
            {
                if (oConnection.State == System.Data.ConnectionState.Open)
                {
                    oConnection.Close();
                }
            }
        }

        /// <summary>
        /// Uses the server and database set by Initialize, which matter only when sConnection is
        /// still empty.
        /// </summary>
        public void UpdateBinary(String lcSelectString, String sIdentifier, byte[] bFileContents)
        {
            UpdateBinary(sServer, sDatabase, lcSelectString, sIdentifier, bFileContents);
        }

        /// <summary>
        /// Runs the given text as-is, with no ss_no or password rewriting and no rows returned.
        /// </summary>
        private void UpdateAudit(String lcSrv, String lcDB, String lcSelectString)
        {
            if (sConnection == "")
                sConnection = GetConnectString(lcSrv, lcDB, 1);
            SqlConnection oConnection = new SqlConnection(sConnection);
            oConnection.Open();

            try
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = oConnection;
                myCommand.CommandText = lcSelectString;
                myCommand.CommandTimeout = 360;
                myCommand.ExecuteNonQuery();
            }
            finally
            {
                if (oConnection.State == System.Data.ConnectionState.Open)
                {
                    oConnection.Close();
                }
            }
        }

        /// <summary>
        /// Does not run the INSERT text itself. It hands the text to the stored procedure
        /// Insert_record and returns that procedure's return value; the audit code later uses that
        /// value as the new row's link.
        /// </summary>
        public int Insert_Record(String lcSrv, String lcDB, String InsertSQLString)
        {
            int lcReturnValue = -1;
            
            if (sConnection == "")
                sConnection = GetConnectString(lcSrv, lcDB, 1);
            SqlConnection oConnection = new SqlConnection(sConnection);
            oConnection.Open();
            
            try
            {
                // Unlike the other paths, this does not check that the text starts with "insert"
                // before calling processSSN_forinsert.
                if (InsertSQLString.ToLower().IndexOf("ss_no") > 0)
                {
                    if (ifEncrypt(lcSrv, lcDB))
                    {
                        InsertSQLString = processSSN_forinsert(InsertSQLString);
                    }
                }
                if (InsertSQLString.ToLower().IndexOf("password") > 0)
                {
                    if (InsertSQLString.Trim().ToLower().StartsWith("insert into syslogin") || InsertSQLString.Trim().ToLower().StartsWith("insert into echomaster.dbo.syslogin_master"))
                        InsertSQLString = processPW_forinsert(InsertSQLString);
                }

                // All text, including any rewritten literals, travels as one string parameter.
                SqlCommand myCommand = new SqlCommand("Insert_record", oConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                myCommand.CommandTimeout = 360;
                // The parameter is declared as varchar of 8000.
                SqlParameter parameter = new SqlParameter("@inSQLString",
                    SqlDbType.VarChar, 8000);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = InsertSQLString;
                myCommand.Parameters.Add(parameter);

                // The return-value parameter is what produces the result; -1 is returned only if
                // no value is read.
                SqlParameter returnValue = new SqlParameter("ReturnValue", SqlDbType.Int);
                returnValue.Direction = ParameterDirection.ReturnValue;
                myCommand.Parameters.Add(returnValue);

                myCommand.ExecuteNonQuery();
                // The value goes through ToString, so a null return value makes this throw after
                // the insert has already run.
                lcReturnValue = Convert.ToInt32(myCommand.Parameters["ReturnValue"].Value.ToString());
            }
            finally
            {
                if (oConnection.State == System.Data.ConnectionState.Open)
                {
                    oConnection.Close();
                }
            }

            return lcReturnValue;
        }

        /// <summary>
        /// INSERTs have no snapshot, so the only audit is the post step, which receives the new
        /// link as text. If the insert throws, nothing is audited; if the audit throws, the error
        /// is discarded.
        /// </summary>
        public int Insert_Record_Audit(String user_init, String lcSrv, String lcDB, String InsertSQLString)
        {
            // This overload passes lcSrv and lcDB, which the audit also uses for its lookups and
            // connection.
            int llRet = Insert_Record(lcSrv, lcDB, InsertSQLString);
            try
            {
                // llRet becomes l_fromtablelink and the key used for follow-up lookups in
                // postInsertRecordAudit.
                postActionAudit(InsertSQLString.Trim(), lcSrv, lcDB, user_init, llRet.ToString(), null);
            }
            catch { }
            return llRet;
        }

        public int Insert_Record(String InsertSQLString)
        {
            return Insert_Record(sServer, sDatabase, InsertSQLString);
        }

        public int Insert_Record_Audit(String user_init, String InsertSQLString)
        {
            return Insert_Record_Audit(user_init, sServer, sDatabase, InsertSQLString);
        }

        /// <summary>
        /// Calls a stored procedure whose parameters come from one pipe-delimited string of
        /// five-field groups: name|type|direction|size|value. It returns "0" followed by
        /// name|value| for every output, input-output or return-value parameter.
        /// </summary>
        public String ExecSTORED(String tcSrv, String tcDB, String tcStoredName, int tnTimeout, String tsParameters)
        {
            String loRet="0";
            String loOutParam="";

            if (sConnection == "")
                sConnection = GetConnectString(tcSrv, tcDB, 1);
            SqlConnection oConnection = new SqlConnection(sConnection);
            oConnection.Open();
            try
            {
                SqlCommand myCommand = new SqlCommand(tcStoredName, oConnection);
                myCommand.CommandType = CommandType.StoredProcedure;
                // -1 keeps SqlCommand's default timeout; 0 or more overrides it.
                if (tnTimeout > -1)
                {
                    myCommand.CommandTimeout = tnTimeout;
                }
                String lcSize="";
                String lcValue="";
                String lcParam="";
                SqlDbType lcType;
                ParameterDirection lcParamType;
                int lnSize=0;
                // Worked example: "@id|adInteger|adParamInput||5|@o|adVarChar|adParamOutput|50|"
                // adds @id as Int input 5 and @o as VarChar(50) output. After execution it returns
                // "0@o|<value>|".
                if (tsParameters.Trim().Length>0)
                {
                    while (tsParameters.Trim().Length>0)
                    {
                        // Each field is cut at the next "|", so a name, type, direction or size
                        // that is missing its pipe makes Substring throw.
                        lcParam = tsParameters.Substring(0,tsParameters.IndexOf("|"));
                        tsParameters = tsParameters.Substring(tsParameters.IndexOf("|")+1);

                        lcType=GetSqlDataType(tsParameters.Substring(0,tsParameters.IndexOf("|")));
                        tsParameters = tsParameters.Substring(tsParameters.IndexOf("|")+1);

                        lcParamType=GetParameterType(tsParameters.Substring(0,tsParameters.IndexOf("|")));
                        tsParameters = tsParameters.Substring(tsParameters.IndexOf("|")+1);
                        lcSize = tsParameters.Substring(0,tsParameters.IndexOf("|"));
                        lnSize=0;
                        // An empty or zero size leaves the length unset. A non-numeric size makes
                        // Convert.ToInt32 throw before the parameter is added.
                        if ((lcSize.Trim().Length>0)&&(Convert.ToInt32(lcSize)>0))
                        {
                            lnSize = Convert.ToInt32(lcSize);
                        }
                        tsParameters = tsParameters.Substring(tsParameters.IndexOf("|")+1);
                        // The last value may end the string without a trailing "|"; it then takes
                        // the rest of the string and ends the loop.
                        if (tsParameters.IndexOf("|")>-1)
                        {
                            lcValue = tsParameters.Substring(0,tsParameters.IndexOf("|"));
                            tsParameters = tsParameters.Substring(tsParameters.IndexOf("|")+1);
                        }
                        else
                        {
                            lcValue = tsParameters;
                            tsParameters="";
                        }
                        SqlParameter parameter;
                        if (lnSize>0)
                        {
                            parameter = new SqlParameter(lcParam, lcType, lnSize);
                        }
                        else
                        {
                            parameter = new SqlParameter(lcParam, lcType);
                        }
                        parameter.Direction = lcParamType;
                        // Output-only and return-value parameters get no value. Input values are
                        // passed as strings and converted by SqlClient to the declared type.
                        if ((lcParamType==ParameterDirection.Input)||(lcParamType==ParameterDirection.InputOutput))
                        {
                            parameter.Value = lcValue;
                        }
                        // ADPARAMUNKNOWN maps to InputOutput in GetParameterType, so it is also
                        // collected here.
                        if ((lcParamType==ParameterDirection.InputOutput)||(lcParamType==ParameterDirection.Output)||(lcParamType==ParameterDirection.ReturnValue))
                        {
                            loOutParam=loOutParam+lcParam+"|";
                        }
                        myCommand.Parameters.Add(parameter);
                    }
                }
                // Output values exist only after execution, so they are read in the loop below.
                myCommand.ExecuteNonQuery();
                // Example: loOutParam "@a|@b|" adds "@a|x|@b|y|" to "0", in the order the
                // parameters were declared.
                while (loOutParam.Trim().Length>0)
                {
                    lcValue = loOutParam.Substring(0,loOutParam.IndexOf("|"));
                    loOutParam = loOutParam.Substring(loOutParam.IndexOf("|")+1);
                    loRet = loRet + lcValue + "|" + myCommand.Parameters[lcValue].Value.ToString() + "|";
                }
            }
            finally
            {
                if (oConnection.State == System.Data.ConnectionState.Open)
                {
                    oConnection.Close();
                }
            }
            // This is "0" alone when no output parameters were declared.
            return loRet;
        }

        /// <summary>
        /// Maps ADO-style type names to DbType. The match ignores case and surrounding spaces, and
        /// any unrecognised name falls back to DbType.String.
        /// </summary>
        private DbType GetDataType(String tcType)
        {
            DbType lcType = DbType.String;
            tcType = tcType.Trim().ToUpper();
            if (tcType.Equals("ADCHAR"))
            {
                 lcType=DbType.String;
            }
            else if (tcType.Equals("ADINTEGER"))
            {
                lcType=DbType.Int32;
            }
            else if (tcType.Equals("ADNUMERIC"))
            {
                lcType=DbType.VarNumeric;
            }
            else if (tcType.Equals("ADBOOLEAN"))
            {
                lcType=DbType.Boolean;
            }
            else if (tcType.Equals("ADDATE"))
            {
                lcType=DbType.Date;
            }
            else if (tcType.Equals("ADDECIMAL"))
            {
                lcType=DbType.Decimal;
            }
            else if (tcType.Equals("ADDOUBLE"))
            {
                lcType=DbType.Double;
            }
            else if (tcType.Equals("ADBIGINT"))
            {
                lcType=DbType.Int64;
            }
            else if (tcType.Equals("ADBINARY"))
            {
                lcType=DbType.Binary;
            }
            else if (tcType.Equals("ADBSTR"))
            {
                lcType=DbType.AnsiString;
            }
            else if (tcType.Equals("ADCHAPTER"))
            {
                lcType=DbType.String;
            }
            else if (tcType.Equals("ADCURRENCY"))
            {
                lcType=DbType.Currency;
            }
            else if (tcType.Equals("ADDBDATE"))
            {
                lcType=DbType.DateTime;
            }
            else if (tcType.Equals("ADDBFILETIME"))
            {
                lcType=DbType.Time;
            }
            else if (tcType.Equals("ADDBTIME"))
            {
                lcType=DbType.Time;
            }
            else if (tcType.Equals("ADDBTIMESTAMP"))
            {
                lcType=DbType.Time;
            }
            else if (tcType.Equals("ADEMPTY"))
            {
                lcType=DbType.AnsiString;
            }
            else if (tcType.Equals("ADERROR"))
            {
                lcType=DbType.String;
            }
            else if (tcType.Equals("ADFILETIME"))
            {
                lcType=DbType.Time;
            }
            else if (tcType.Equals("ADGUID"))
            {
                lcType=DbType.Guid;
            }
            else if (tcType.Equals("ADLONGVARBINARY"))
            {
                lcType=DbType.Binary;
            }
            else if (tcType.Equals("ADLONGVARCHAR"))
            {
                lcType=DbType.String;
            }
            else if (tcType.Equals("ADLONGVARWCHAR"))
            {
                lcType=DbType.String;
            }
            else if (tcType.Equals("ADPROPVARIANT"))
            {
                lcType=DbType.String;
            }
            else if (tcType.Equals("ADSINGLE"))
            {
                lcType=DbType.Single;
            }
            else if (tcType.Equals("ADSMALLINT"))
            {
                lcType=DbType.Int16;
            }
            else if (tcType.Equals("ADTINYINT"))
            {
                lcType=DbType.Int16;
            }
            else if (tcType.Equals("ADUNSIGNEDBIGINT"))
            {
                lcType=DbType.UInt64;
            }
            else if (tcType.Equals("ADUNSIGNEDINT"))
            {
                lcType=DbType.UInt32;
            }
            else if (tcType.Equals("ADUNSIGNEDSMALLINT"))
            {
                lcType=DbType.UInt16;
            }
            else if (tcType.Equals("ADUNSIGNEDTINYINT"))
            {
                lcType=DbType.UInt16;
            }
            else if (tcType.Equals("ADUSERDEFINED"))
            {
                lcType=DbType.Object;
            }
            else if (tcType.Equals("ADVARBINARY"))
            {
                lcType=DbType.Binary;
            }
            else if (tcType.Equals("ADVARCHAR"))
            {
                lcType=DbType.String;
            }
            else if (tcType.Equals("ADVARIANT"))
            {
                lcType=DbType.String;
            }
            else if (tcType.Equals("ADVARNUMERIC"))
            {
                lcType=DbType.Int32;
            }
            else if (tcType.Equals("ADVARWCHAR"))
            {
                lcType=DbType.String;
            }
            else if (tcType.Equals("ADWCHAR"))
            {
                lcType=DbType.String;
            }
            return lcType;
        }

        /// <summary>
        /// Maps the same ADO-style names to SqlDbType for ExecSTORED. The match ignores case and
        /// spaces, and an unrecognised name, including an empty one, falls back to VarChar.
        /// </summary>
        private SqlDbType GetSqlDataType(String tcType)
        {
            SqlDbType lcType = SqlDbType.VarChar;
            tcType = tcType.Trim().ToUpper();
            if (tcType.Equals("ADCHAR"))
            {
                lcType=SqlDbType.VarChar;
            }
            else if (tcType.Equals("ADINTEGER"))
            {
                lcType=SqlDbType.Int;
            }
            else if (tcType.Equals("ADNUMERIC"))
            {
                lcType=SqlDbType.Int;
            }
            else if (tcType.Equals("ADBOOLEAN"))
            {
                lcType=SqlDbType.Bit;
            }
            else if (tcType.Equals("ADDATE"))
            {
                lcType=SqlDbType.DateTime;
            }
            else if (tcType.Equals("ADDECIMAL"))
            {
                lcType=SqlDbType.Decimal;
            }
            else if (tcType.Equals("ADDOUBLE"))
            {
                lcType=SqlDbType.Float;
            }
            else if (tcType.Equals("ADBIGINT"))
            {
                lcType=SqlDbType.BigInt;
            }
            else if (tcType.Equals("ADBINARY"))
            {
                lcType=SqlDbType.Binary;
            }
            else if (tcType.Equals("ADBSTR"))
            {
                lcType=SqlDbType.VarBinary;
            }
            else if (tcType.Equals("ADCHAPTER"))
            {
                lcType=SqlDbType.NText;
            }
            else if (tcType.Equals("ADCURRENCY"))
            {
                lcType=SqlDbType.Money;
            }
            else if (tcType.Equals("ADDBDATE"))
            {
                lcType=SqlDbType.DateTime;
            }
            else if (tcType.Equals("ADDBFILETIME"))
            {
                lcType=SqlDbType.Timestamp;
            }
            else if (tcType.Equals("ADDBTIME"))
            {
                lcType=SqlDbType.Timestamp;
            }
            else if (tcType.Equals("ADDBTIMESTAMP"))
            {
                lcType=SqlDbType.DateTime;
            }
            else if (tcType.Equals("ADEMPTY"))
            {
                lcType=SqlDbType.VarChar;
            }
            else if (tcType.Equals("ADERROR"))
            {
                lcType=SqlDbType.VarChar;
            }
            else if (tcType.Equals("ADFILETIME"))
            {
                lcType=SqlDbType.Timestamp;
            }
            else if (tcType.Equals("ADGUID"))
            {
                lcType=SqlDbType.UniqueIdentifier;
            }
            else if (tcType.Equals("ADLONGVARBINARY"))
            {
                lcType=SqlDbType.VarBinary;
            }
            else if (tcType.Equals("ADLONGVARCHAR"))
            {
                lcType=SqlDbType.VarChar;
            }
            else if (tcType.Equals("ADLONGVARWCHAR"))
            {
                lcType=SqlDbType.Text;
            }
            else if (tcType.Equals("ADPROPVARIANT"))
            {
                lcType=SqlDbType.Variant;
            }
            else if (tcType.Equals("ADSINGLE"))
            {
                lcType=SqlDbType.Real;
            }
            else if (tcType.Equals("ADSMALLINT"))
            {
                lcType=SqlDbType.SmallInt;
            }
            else if (tcType.Equals("ADTINYINT"))
            {
                lcType=SqlDbType.TinyInt;
            }
            else if (tcType.Equals("ADUNSIGNEDBIGINT"))
            {
                lcType=SqlDbType.BigInt;
            }
            else if (tcType.Equals("ADUNSIGNEDINT"))
            {
                lcType=SqlDbType.Int;
            }
            else if (tcType.Equals("ADUNSIGNEDSMALLINT"))
            {
                lcType=SqlDbType.SmallInt;
            }
            else if (tcType.Equals("ADUNSIGNEDTINYINT"))
            {
                lcType=SqlDbType.TinyInt;
            }
            else if (tcType.Equals("ADUSERDEFINED"))
            {
                lcType=SqlDbType.Variant;
            }
            else if (tcType.Equals("ADVARBINARY"))
            {
                lcType=SqlDbType.Binary;
            }
            else if (tcType.Equals("ADVARCHAR"))
            {
                lcType=SqlDbType.VarChar;
            }
            else if (tcType.Equals("ADVARIANT"))
            {
                lcType=SqlDbType.Variant;
            }
            else if (tcType.Equals("ADVARNUMERIC"))
            {
                lcType=SqlDbType.Int;
            }
            else if (tcType.Equals("ADVARWCHAR"))
            {
                lcType=SqlDbType.VarChar;
            }
            else if (tcType.Equals("ADWCHAR"))
            {
                lcType=SqlDbType.VarChar;
            }
            return lcType;
        }

        /// <summary>
        /// Maps ADO-style direction names to ParameterDirection. An unrecognised or empty name
        /// means Input.
        /// </summary>
        private ParameterDirection GetParameterType(String tcType)
        {
            ParameterDirection lcType = ParameterDirection.Input;
            tcType = tcType.Trim().ToUpper();
            if (tcType.Equals("ADPARAMINPUT"))
            {
                lcType=ParameterDirection.Input;
            }
            else if (tcType.Equals("ADPARAMINPUTOUTPUT"))
            {
                lcType=ParameterDirection.InputOutput;
            }
            else if (tcType.Equals("ADPARAMOUTPUT"))
            {
                lcType=ParameterDirection.Output;
            }
            else if (tcType.Equals("ADPARAMRETURNVALUE"))
            {
                lcType=ParameterDirection.ReturnValue;
            }
            else if (tcType.Equals("ADPARAMUNKNOWN"))
            {
                // An unknown direction is treated as both input and output.
                lcType=ParameterDirection.InputOutput;
            }
            return lcType;
        }

        /// <summary>
        /// Looks up a "^TOKEN" entry in caret-separated text and returns its value with the
        /// original case. The match ignores case, one separator character after the token is
        /// skipped, and the value runs to the next "^" or to the end. Example:
        /// ("^SERVER=db1^LOGIN=u", "server") gives "db1".
        /// </summary>
        private String QueryOtherData(String OtherData, String token)
        {
            String rest="";
            String otherReturn="";
            String original = OtherData;
            OtherData = OtherData.Trim().ToUpper();
            // Indexes are found in the trimmed, upper-cased copy but applied to the untrimmed
            // original, so the input is expected to carry no leading whitespace.
            token = "^" + token.Trim().ToUpper();
            int tokenLoc = OtherData.IndexOf(token);
            if (tokenLoc>=0)
            {
                // A token at the very end of the text has no value and gives "".
                if (tokenLoc+token.Length<OtherData.Length)
                {
                    // The +1 skips the separator after the token, whatever character it is.
                    rest = original.Substring(tokenLoc+token.Length+1);
                    tokenLoc=rest.IndexOf("^");
                    // A "^" right at position 0 is not treated as an end. Example:
                    // "^LOGIN=^PASSWORD=x" for LOGIN returns "^PASSWORD=x".
                    if (tokenLoc>0)
                    {
                        otherReturn = rest.Substring(0, tokenLoc);
                    }
                    else
                    {
                        otherReturn = rest;
                    }
                }
            }
            return otherReturn;
        }

        /// <summary>
        /// Builds a connection string without touching sConnection. Type 1 leaves out the SQLOLEDB
        /// provider, for SqlClient; any other type includes it, for ADODB. The "/" case resolves
        /// both arguments through SQLAuthHelper first; the other case uses them directly. Both use
        /// the same SERVER, LOGIN and PASSWORD lookup as InitializeSqlAuth.
        /// </summary>
        public String GetConnectString(String virtualPath, String physPath, int type)
        {
            String retVal = "";
            // Callers use 0 for ADODB connections (SimpleSelect, ifEncrypt) and 1 for
            // SqlConnection.
            String lcProvider = "Provider=SQLOLEDB.1;";
            
            if (type == 1)
            {
                //No provider in ADO
                lcProvider = "";
            }

            
            // physPath supplies the database and virtualPath the server text.
            if (virtualPath.StartsWith("/"))
            {
                string p = SQLAuthHelper.GetSQLauthString(physPath, virtualPath);
                string d = SQLAuthHelper.GetDatabaseString(physPath, virtualPath);

                // As in InitializeSqlAuth, the decoded form is tried first and the plain text
                // second.
                String loOtherData = Back(p);
                String lcServer = QueryOtherData(loOtherData, "SERVER");
                if (lcServer.Length == 0)
                {
                    lcServer = QueryOtherData(p, "SERVER");
                    loOtherData = p;
                }
                // The empty test here does not trim, unlike InitializeSqlAuth, so a SERVER value
                // of only spaces still selects the SQL-login branch.
                if (lcServer.Length > 0)
                {
                    String lcLogin = QueryOtherData(loOtherData, "LOGIN");
                    String lcPassword = QueryOtherData(loOtherData, "PASSWORD");
                    retVal = lcProvider + "Persist Security Info=True;User ID=" + lcLogin + ";";
                    retVal = retVal + "Password=" + lcPassword + ";";
                    retVal = retVal + "Initial Catalog=" + d.Trim() + ";";
                    retVal = retVal + "Data Source=" + lcServer.Trim() + ";";
                    // The connect timeout is fixed at 10 seconds here, independent of
                    // iConnectTimeout.
                    retVal = retVal + "Connect Timeout=10";
                }
                else
                {
                    // With no SERVER entry, the whole resolved text is used as the data source,
                    // with integrated security.
                    retVal = lcProvider + "Integrated Security=SSPI;Persist Security Info=False;Initial Catalog=" + d.Trim() + ";";
                    retVal = retVal + "Data Source=" + p.Trim() + ";Connect Timeout=10";
                }
            }
            else
            {
                // Without a leading "/", the arguments themselves are the server text and the
                // database.
                String d = physPath;
                String p = virtualPath;
                if (type == 1)
                {
                    //No provider in ADO
                    lcProvider = "";
                }
                String loOtherData = Back(virtualPath);
                String lcServer = QueryOtherData(loOtherData, "SERVER");
                if (lcServer.Length == 0)
                {
                    lcServer = QueryOtherData(p, "SERVER");
                    loOtherData = p;
                }

                if (lcServer.Length > 0)
                {
                    String lcLogin = QueryOtherData(loOtherData, "LOGIN");
                    String lcPassword = QueryOtherData(loOtherData, "PASSWORD");
                    retVal = lcProvider + "Persist Security Info=True;User ID=" + lcLogin + ";";
                    retVal = retVal + "Password=" + lcPassword + ";";
                    retVal = retVal + "Initial Catalog=" + d.Trim() + ";";
                    retVal = retVal + "Data Source=" + lcServer.Trim() + ";";
                    retVal = retVal + "Connect Timeout=10";
                }
                else
                {
                    retVal = lcProvider + "Integrated Security=SSPI;Persist Security Info=False;Initial Catalog=" + d.Trim() + ";";
                    retVal = retVal + "Data Source=" + p.Trim() + ";Connect Timeout=10";
                }
            }
           
            return retVal;
        }

        /// <summary>
        /// Defaults to type 0, so the result includes the SQLOLEDB provider.
        /// </summary>
        public String GetConnectString(String OtherData, String Database)
        {
            return GetConnectString(OtherData, Database, 0);
        }

        /// <summary>
        /// Builds a scrambled string with Bling, using an offset picked by Random each call.
        /// </summary>
        private String Front(String lcstr)
        {
            String llRet;
            String lcCV = "";
            String lcTmpStr;
            Int32 liStr = 0;
            char lcChar = ' ';
            Int32 liAsc = 0;
            
            // A new unseeded Random is created on every call.
            Random loRandom = new Random();

            lcTmpStr = lcstr + "WtX5h";
            liStr = loRandom.Next(33, 93);
            lcChar = (char)liStr;
            
            // The offset from 33 to 92 is used both as Bling's offset and, cast to a character, as
            // the last character of this intermediate string. The five-character prefix is taken
            // from lcstr padded with a fixed string, so it exists even for short input.
            llRet = Bling(lcTmpStr.Substring(0, 5) + lcstr, liStr) + lcChar;
            String lcTmpCV = "";
			liAsc = 1;
			for (; liAsc < llRet.Length; liAsc += 1)
			{
                lcTmpCV = "00" + (llRet.Substring(liAsc, 1) + "123").Trim();
				lcCV += lcTmpCV.Substring(lcTmpCV.Length - 3);
			}
            return Bling(lcCV, 6);
        }

        /// <summary>
        /// Reads text in the form used by InitializeSqlAuth and GetConnectString. It returns the
        /// decoded text, "" when too little is left, or a fixed error message when a digit group
        /// does not parse.
        /// </summary>
        private String Back(String lcstr)
        {
            String llRet;
            String lcCV = "";
            Int32 liStrOffset = 0;
            String lcStroffset2 = " ";
			Int32 m = 0;
            String lcTmpStr1 = "";

            // Bling drops the first character of its input, so positions below refer to the
            // unscrambled string.
            lcstr = Bling(lcstr, 6);
            try
            {
                // Each three-character group from index 1 is read as a number and reduced by 123.
                // Example: "188" adds "65" to the digit string.
                for (m = 1; m < lcstr.Length; m += 3)
                {
                    lcTmpStr1 = lcTmpStr1 + Convert.ToString(Convert.ToInt32((lcstr.Substring(m, 3))) - 123);
                }

                liStrOffset = lcTmpStr1.Length;
                // The final digit of that digit string is taken as the Bling offset for the rest.
                if (liStrOffset > 1)
                {
                    lcStroffset2 = lcTmpStr1.Substring(lcTmpStr1.Length - 1, 1);
                    lcTmpStr1 = lcTmpStr1.Substring(0, liStrOffset - 1);
                }
                // Anything of five characters or fewer after removing the offset digit gives "".
                // Longer text is unscrambled and its first six characters are dropped.
                if (lcTmpStr1.Length > 5)
                {
                    lcCV = Bling(lcTmpStr1, Convert.ToInt32(lcStroffset2));
                    lcCV = lcCV.Substring(6);
                }
                else
                {
                    lcCV = "";
                }
                llRet = lcCV;
            }
            catch 
			{
                // This message contains no "^SERVER", so callers fall back to reading the
                // undecoded text.
                llRet = "Encryption format not valid.";
            } 

            return llRet;
        }

        /// <summary>
        /// Scrambles each character by XOR with a mask that depends only on its position and on
        /// Offset. Index 0 is skipped, so the result is one character shorter than the input, and
        /// an empty or single-character input gives "".
        /// </summary>
        private String Bling(String lcstr, int Offset)
        {
            String lcRet = "";
            int liCounter = 0;
            int liAsc = 0;
            int liDiv = 0;
            int liMod = 0;
            liCounter = 1;
			// Worked numbers with Offset 6: at i=1, liMod is 7, the base is 19 and 49 % 26 is 23,
			// so the mask is 87; at i=2, liMod is 8, the base is 17 and 49 % 25 is 24, so the mask
			// is 88.
			for (; liCounter < lcstr.Length; liCounter += 1)
			{
                // Once i + Offset passes 29, the offset is reduced modulo 29. Example: Offset 40,
                // i=1 gives liMod 1 + 11 = 12.
                if ((liCounter + Offset) > 29)
                {
                    liMod = liCounter + (Offset % 29);
                }
                else
                {
                    liMod = liCounter + Offset;
                }
				liAsc = Convert.ToChar(lcstr.Substring(liCounter, 1));
				// The base is picked by the first match of i%5, then i%3, then i%2: 11, 13, 17,
				// else 19.
				if ((liCounter % 5) == 0)
				{
					liDiv = 49 % ((int)(liMod) + 11);
				}
				else
				{
					if ((liCounter % 3) == 0)
					{
						liDiv = 49 % ((int)(liMod) + 13);
					}
					else
					{
						if ((liCounter % 2) == 0)
						{
							liDiv = 49 % ((int)(liMod) + 17);
						}
						else
						{
							liDiv = 49 % ((int)(liMod) + 19);
						}
					}
				}
				// Because XOR with the same mask restores the input, the same position and offset
				// undo each other.
				liAsc = liAsc ^ (liDiv + 64);
				lcRet = lcRet + Convert.ToString((char)liAsc);
			}
			return lcRet;
		}

        /// <summary>
        /// Called before execution. It returns a snapshot of the target rows for UPDATE and DELETE,
        /// and null for INSERT or anything else. The test ignores case but not leading spaces, so
        /// callers pass trimmed text.
        /// </summary>
        private ADODB.Recordset preActionAudit(String SQL, String server, String database)
        {
            if (SQL.ToUpper().StartsWith("UPDATE"))
                return preUpdateRecordAudit(SQL, server, database);
            else if (SQL.ToUpper().StartsWith("INSERT"))
                return null;
            else if (SQL.ToUpper().StartsWith("DELETE"))
                return preDeleteRecordAudit(SQL, server, database);
            return null;
        }

        /// <summary>
        /// Called after execution and dispatched on the same leading keyword. llRet matters only
        /// for INSERT, and loRecordset only for UPDATE and DELETE.
        /// </summary>
        private void postActionAudit(String SQL, String server, String database, String user_init, String llRet, ADODB.Recordset loRecordset)
        {
            if (SQL.ToUpper().StartsWith("UPDATE"))
                postUpdateRecordAudit(SQL, server, database, user_init, loRecordset);
            else if (SQL.ToUpper().StartsWith("INSERT"))
                postInsertRecordAudit(SQL, server, database, user_init, llRet);
            else if (SQL.ToUpper().StartsWith("DELETE"))
                postDeleteRecordAudit(SQL, server, database, user_init, loRecordset);
        }

        /// <summary>
        /// Turns "UPDATE t SET … WHERE cond" into "SELECT * FROM t WHERE cond" and returns those
        /// rows through the ADODB SimpleSelect. Example: "update drname set city='X' where link=12"
        /// gives "SELECT * FROM DRNAME WHERE LINK=12".
        /// </summary>
        private ADODB.Recordset preUpdateRecordAudit(String SQL, String server, String database)
        {
            SQL = SQL.ToUpper();
            int j = SQL.IndexOf(" SET ");
            int k = SQL.LastIndexOf(" WHERE ");
            // Assumes the text starts with the six letters UPDATE and contains " SET ". The last "
            // WHERE " is used, so a WHERE inside the SET values does not cut the condition early.
            String table = SQL.Substring(6, j - 6).Trim();
            String link = SQL.Substring(k + 7).Trim();

            return (ADODB.Recordset)SimpleSelect(server, database, "SELECT * FROM " + table + " WHERE " + link);

        }

        /// <summary>
        /// For each snapshot row, writes one Audit row of type 'E' per SET field whose new text
        /// differs from the snapshot value. Each row is tagged with a patient and a doctor id,
        /// looked up per table. All inserts share one SqlConnection, which is closed in the finally
        /// block.
        /// </summary>
        private void postUpdateRecordAudit(String SQL, String server, String database, String user_init, ADODB.Recordset loRecordset)
        {
            int j = 0;

            String field, prevalue, postvalue, value, l_patient, dr_id, add_qry, m_change;

            // First queries Recordset with link= "l_...", dr_id, l_patient, or l_sf_pop field or from's  link
            String cursql = SQL;

            // Get Table Name
            SQL = SQL.ToUpper();
            // The table name comes from the upper-cased copy, so every table comparison below uses
            // upper-case names.
            j = SQL.IndexOf(" SET ");
            String table = SQL.Substring(6, j - 6).Trim();
            int k = SQL.LastIndexOf(" WHERE ");

            // The SET list is taken from the original-case text using indexes found in the
            // upper-cased copy, so field names and values keep their case.
            String fields = cursql.Substring(j + 5, k - j - 5).Trim();
            char[] splitter = { ',' };
            // A plain comma split also breaks values that contain commas; the inner loop below
            // joins those pieces back together.
            String[] keyValPair = fields.Split(splitter);

            int iLen = keyValPair.Length;


            SqlConnection oConnection;

            // The connection is built lazily from the same server and database the snapshot used.
            if (sConnection == "")
                sConnection = GetConnectString(server, database, 1);
            oConnection = new SqlConnection(sConnection);
            oConnection.Open();

            try
            {

                // The snapshot holds the values as they were before the statement ran; this code
                // calls them postvalue.
                while (!(loRecordset.EOF))
                {
                    //Get link value
                    try
                    {
                        // A table with no link column leaves value empty, and value is later
                        // placed unquoted into the INSERT text.
                        value = loRecordset.Fields["link"].Value.ToString().Trim();
                    }
                    catch
                    {
                        value = "";
                    }
                    //Reset some variables for each recordset row:
                    l_patient = "";
                    // These are reset for every row so one row's lookup does not carry into the
                    // next.
                    dr_id = "";
                    m_change = "";


                    // For DRNAME the row itself holds dr_id; for PATIENT the row's own link is the
                    // patient.
                    if (table == "DRNAME")
                    {
                        dr_id = loRecordset.Fields["dr_id"].Value.ToString();
                    }
                    else if (table == "PATIENT")
                    {
                        l_patient = value;
                    }
                    else if (table == "DR_CHK_ITEMS")
                    {
                        // A CASE-style update of DR_CHK_ITEMS lists each affected link as "= link"
                        // in the SET text. Snapshot rows whose link is not listed are skipped.
                        if (fields.IndexOf("= " + value) < 0) //this updated row is not the one selected
                        {
                            loRecordset.MoveNext();
                            continue;
                        }
                        // Finds the owning dr_chk. The patient comes from admit when l_admit is
                        // above 0, otherwise from dr_chk; sch_type becomes the change prefix.
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select DR_ID,case when isnull(l_admit,0) > 0 then (select l_patient from admit where link = dr_chk.l_admit) else l_patient end as l_patient, chklist.sch_type from DR_CHK,chklist where chklist.link=dr_chk.l_chklist and dr_chk.link = (SELECT l_dr_chk FROM dr_chk_items WHERE link = " + value + ")");
                        if (!liditems.EOF)
                        {
                            dr_id = liditems.Fields["dr_id"].Value.ToString();
                            l_patient = liditems.Fields["l_patient"].Value.ToString().Trim();
                            m_change = liditems.Fields["sch_type"].Value.ToString().Trim() + ":<br>";
                        }
                    }
                    else if (table == "CHKLIST_ITEMS")
                    {
                        // Only the checklist type is looked up, as a prefix; no patient or doctor
                        // applies.
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "SELECT chklist.sch_type FROM ChkList_Items join chklist on ChkList_Items.l_chklist = chklist.link WHERE ChkList_Items.link = " + value + " ");
                        if (!liditems.EOF)
                        {
                            m_change = liditems.Fields["sch_type"].Value.ToString().Trim() + ":<br>";
                        }
                    }
                    else if (table == "CONTACTS" || table == "ADDRSERVICES")
                    {
                        String l_add1 = loRecordset.Fields["l_address1"].Value.ToString().Trim();
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select dr_id from address1 where link=" + l_add1);
                        if (!liditems.EOF)
                            dr_id = liditems.Fields["dr_id"].Value.ToString();
                    }
                    else if (table == "ADDRESS2")
                    {
                        String l_add1 = loRecordset.Fields["l_address"].Value.ToString().Trim();
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select dr_id from address1 where link=" + l_add1);
                        if (!liditems.EOF)
                            dr_id = liditems.Fields["dr_id"].Value.ToString();
                    }
                    else if (table == "GME_RES_PROG_REV")
                    {
                        // The doctor comes from the linked stfstatu row.
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select dr_id from stfstatu where link=" + loRecordset.Fields["l_stfstatu"].Value.ToString().Trim());
                        if (!liditems.EOF)
                            dr_id = liditems.Fields["dr_id"].Value.ToString();
                    }
                    else if (table == "GME_RES_SUBPROG_REV")
                    {
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select dr_id from gme_schedule_block where link=" + loRecordset.Fields["l_gme_schedule_block"].Value.ToString().Trim());
                        if (!liditems.EOF)
                            dr_id = liditems.Fields["dr_id"].Value.ToString();
                    }
                    else if (table == "DR_CHK")
                    {
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select case when ISNULL(l_admit,0) > 0 then (select l_patient from admit where link = dr_chk.l_admit) else dr_chk.l_patient end as l_patient, dr_chk.dr_id from dr_chk where link = " + value);
                        if (!liditems.EOF)
                        {
                            try
                            {
                                dr_id = liditems.Fields["dr_id"].Value.ToString();
                            }
                            catch { }
                            try
                            {
                                l_patient = liditems.Fields["l_patient"].Value.ToString().Trim();
                            }
                            catch { }
                        }
                    }
                    else if (table == "UTLZMGT" || table == "PAY_HIST")
                    {
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select a.l_patient from " + table + " z join admit a on z.l_admit = a.link where z.link = " + value);
                        if (!liditems.EOF)
                        {
                            try
                            {
                                dr_id = loRecordset.Fields["dr_id"].Value.ToString();
                            }
                            catch { }
                            try
                            {
                                l_patient = liditems.Fields["l_patient"].Value.ToString().Trim();
                            }
                            catch { }
                        }
                    }
                    else if (table == "BLOODUSE" || table == "CASEREV" || table == "CLAIMS" || table == "CONSTAY" ||
                        table == "DRUGUSE" || table == "INCIDENT" || table == "INFESURV" || table == "MONITOR" || table == "PROC_PAT" || table == "UTILADM" || table == "PAY_HIST")
                    {
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select z.dr_id, a.l_patient from " + table + " z join admit a on z.l_admit = a.link where z.link = " + value);
                        if (!liditems.EOF)
                        {
                            try
                            {
                                dr_id = liditems.Fields["dr_id"].Value.ToString();
                            }
                            catch { }
                            try
                            {
                                l_patient = liditems.Fields["l_patient"].Value.ToString().Trim();
                            }
                            catch { }
                        }
                    }
                    else if (table == "ANSWERLINE")
                    {
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select m.dr_id, a.l_patient from " + table + " z join monitor m on z.l_monitor = m.link join admit a on m.l_admit = a.link where z.link = " + value);
                        if (!liditems.EOF)
                        {
                            try
                            {
                                dr_id = liditems.Fields["dr_id"].Value.ToString();
                            }
                            catch { }
                            try
                            {
                                l_patient = liditems.Fields["l_patient"].Value.ToString().Trim();
                            }
                            catch { }
                        }
                    }
                    else if (table == "RF_SSLOT")
                    {
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select z.l_sf_pop from " + table + " z where z.link = " + value);
                        if (!liditems.EOF)
                        {
                            try
                            {
                                dr_id = loRecordset.Fields["dr_id"].Value.ToString();
                            }
                            catch { }
                            try
                            {
                                l_patient = liditems.Fields["l_sf_pop"].Value.ToString().Trim();
                                if (l_patient == "")
                                {
                                    l_patient = loRecordset.Fields["l_sf_pop"].Value.ToString().Trim();
                                }

                            }
                            catch { }
                        }
                    }

                    else
                    {
                        try
                        {
                            dr_id = loRecordset.Fields["dr_id"].Value.ToString();
                        }
                        catch { }
                        try
                        {
                            l_patient = loRecordset.Fields["l_patient"].Value.ToString().Trim();
                        }
                        catch { }
                        // When present, l_sf_pop overrides l_patient.
                        try
                        {
                            l_patient = loRecordset.Fields["l_sf_pop"].Value.ToString().Trim();
                        }
                        catch { }
                    }


                    // Walks the SET pairs. i may jump ahead inside the loop when pieces are
                    // joined.
                    for (int i = 0; i < iLen; i++)
                    {
                        field = keyValPair[i].Trim();
                        // A following piece is accepted as a new pair only if the text before its
                        // "=" names a field in the snapshot. Otherwise the lookup throws and the
                        // piece is joined on. Example: "name='Smith, John', city='X'" rejoins to
                        // "name='Smith, John'" and "city='X'".
                        while (i < iLen - 1)
                        {
                            String nextField = keyValPair[i + 1].Trim();
                            try
                            {
                                int jj = nextField.IndexOf("=");
                                String nextTableField = nextField.Substring(0, jj).Trim();
                                postvalue = loRecordset.Fields[nextTableField].ToString(); // see if fieldname= value is comma delimited set of next fields.    Erroneous but needed.
                                break;
                            }
                            catch
                            {
                                field = field + "," + nextField;
                                i++;
                            }
                        }

                        // Everything after the first "=" is the value text.
                        j = field.IndexOf("=");
                        String tableField = field.Substring(0, j).Trim();
                        // The field name keeps the case written in the statement, so this skip
                        // matches only the upper-case spelling.
                        if (tableField == "LST_MD_DT") continue;
                        prevalue = field.Substring(j + 1).Trim();

                        // remove any leading or trailing quotes
                        splitter = new char[] { '\'' };
                        // Removes every leading and trailing single quote from the literal.
                        prevalue = prevalue.TrimStart(splitter).TrimEnd(splitter);

                        // NULL database values become the text "NULL" so they can match a SET
                        // value written as NULL.
                        postvalue = ((loRecordset.Fields[tableField].Value != System.DBNull.Value) ? loRecordset.Fields[tableField].Value.ToString().Trim() : "NULL");
                        String m_change_local = "";

                        // For a CASE expression, the THEN result for this row's link is used as
                        // the new value.
                        if (table == "DR_CHK_ITEMS" && prevalue.IndexOf("CASE") > -1)
                        {
                            int iii = prevalue.IndexOf("= " + value);
                            if (iii < 0) continue; //this updated row is not the one selected
                            String tv1 = prevalue.ToUpper();
                            // Worked example: for link 5 and "CASE WHEN LINK = 5 THEN 'Y' WHEN
                            // LINK = 6 THEN 'N' ELSE V END", tv2 starts "THEN 'Y' WHEN…". WHEN is
                            // at 9, so iii is 4 and Substring(5,4) is "'Y' ".
                            String tv2 = tv1.Substring(tv1.IndexOf("THEN", iii));
                            if (tv2.IndexOf("WHEN") > 0)
                                iii = tv2.IndexOf("WHEN") - 5;
                            else
                                iii = tv2.IndexOf("ELSE") - 5;

                            // Because tv1 is upper-cased, the extracted value is upper case.
                            prevalue = tv2.Substring(5, iii).Trim();
                            // remove any leading or trailing quotes
                            splitter = new char[] { '\'' };
                            prevalue = prevalue.TrimStart(splitter).TrimEnd(splitter);
                            postvalue = loRecordset.Fields[tableField].Value.ToString().Trim();

                            // The checklist item label becomes this field's change prefix.
                            ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "SELECT chklist_items.label, chklist_items.quest_txt FROM dr_chk_items,chklist_items WHERE chklist_items.link=dr_chk_items.l_chklist_items and dr_chk_items.link=" + value);
                            m_change_local = liditems.Fields["label"].Value.ToString().Trim() + ":<br>";
                        }

                        // Doubled quotes in a SQL literal go back to single quotes, so they
                        // compare with the stored text.
                        prevalue = prevalue.Replace("''", "'");

                        // ADO gives bit values as "True" or "False"; they are turned into the 0
                        // and 1 a bit literal would be written as.
                        if (postvalue == "False")  //true false comparison
                            postvalue = "0";
                        if (postvalue == "True")
                            postvalue = "1";

                        postvalue = postvalue.Replace(" 12:00:00 AM", ""); //dates/times saved without time showed a time discrepency. We also aren't using the time is dates anywere.  
                        // Any casing of null in the statement is normalised to match the "NULL"
                        // used for DBNull.
                        if (prevalue.ToUpper().Trim() == "NULL")
                        {
                            prevalue = "NULL";
                        }
                        // If both values parse as dates, they are compared in the same long "F"
                        // format, so different spellings of the same date compare equal.
                        try
                        {
                            prevalue = DateTime.Parse(prevalue).ToString("F");
                            postvalue = DateTime.Parse(postvalue).ToString("F");
                        }
                        catch (Exception)
                        { }

                        // Fields whose value did not change produce no Audit row.
                        if (postvalue.Equals(prevalue))
                            continue;

                        // Picks a descriptive column from the row as the change prefix for known
                        // tables. Each case reads a column that table is expected to have.
                        switch (table)
                        {
                            case "TRAIN":
                                m_change_local = loRecordset.Fields["CD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "EDUCATE":
                                m_change_local = loRecordset.Fields["CD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "ADDRESS1":
                                m_change_local = loRecordset.Fields["ADDR"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "APPASS":
                                m_change_local = loRecordset.Fields["FULL_NAME"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "IMAGETRA":
                                m_change_local = loRecordset.Fields["AREA"].Value.ToString().Trim() + ":<br>";
                                break;
                            // DR_CHK and SF_DOCI fetch the prefix through a parent table.
                            case "DR_CHK":
                                ADODB.Recordset llchklist = (ADODB.Recordset)SimpleSelect(server, database, "select cd from chklist where link=" + loRecordset.Fields["L_CHKLIST"].Value.ToString().Trim());
                                m_change_local = llchklist.Fields["CD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "CHKLIST":
                                m_change_local = loRecordset.Fields["CD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "CMEINF":
                                m_change_local = loRecordset.Fields["CD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "COMTE":
                                m_change_local = loRecordset.Fields["CTE_CD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "COVERING":
                                m_change_local = loRecordset.Fields["LAST_NAME"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "CREDENT":
                                m_change_local = loRecordset.Fields["SCH_TYPE"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "STFSTATU":
                                m_change_local = loRecordset.Fields["FAC_CD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "HRECST":
                                m_change_local = loRecordset.Fields["HCD_CODE"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "SF_DOCI":
                                ADODB.Recordset llinscars = (ADODB.Recordset)SimpleSelect(server, database, "select code from sf_ins where link=" + loRecordset.Fields["L_SF_INS"].Value.ToString().Trim());
                                m_change_local = llinscars.Fields["CODE"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "DR_PLAN1":
                                m_change_local = loRecordset.Fields["PLAN_CD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "INSREV":
                                m_change_local = loRecordset.Fields["QUA1"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "CARRY":
                                m_change_local = loRecordset.Fields["CD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "MALJUDGE":
                                m_change_local = loRecordset.Fields["PROC_CODE"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "MRECST":
                                m_change_local = loRecordset.Fields["ITEM_TEXT"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "DRMEET":
                                m_change_local = loRecordset.Fields["MTITLE"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "ER_GROUP":
                                m_change_local = loRecordset.Fields["ER_CD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "ERSCHED":
                                m_change_local = loRecordset.Fields["ER_CD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "PARTNER":
                                m_change_local = loRecordset.Fields["LAST_NAME"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "SUPPROC":
                                m_change_local = loRecordset.Fields["PROC_CODE"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "PROREF":
                                m_change_local = loRecordset.Fields["LNAME"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "QUAHIS":
                                m_change_local = loRecordset.Fields["FAC_CD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "SOCIETY":
                                m_change_local = loRecordset.Fields["SOC_CODE"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "STAFFS":
                                m_change_local = loRecordset.Fields["FAC_CD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "TICLET":
                                m_change_local = loRecordset.Fields["LETTER"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "AIHIS":
                                m_change_local = loRecordset.Fields["DD"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "APPLET":
                                m_change_local = loRecordset.Fields["LETTER"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "WORKHIST":
                                m_change_local = loRecordset.Fields["SCH_TYPE"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "COMPLAINT":
                                m_change_local = loRecordset.Fields["LINK"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "DR_EXPERT":
                                m_change_local = loRecordset.Fields["EXPERTISE"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "DR_SPEC":
                                m_change_local = loRecordset.Fields["SPECIALTY"].Value.ToString().Trim() + ":<br>";
                                break;
                            case "PATTICK":
                                m_change_local = loRecordset.Fields["LETTER"].Value.ToString().Trim() + ":<br>";
                                break;
                            // Keeps the label set by the CASE branch; the default clears the
                            // prefix.
                            case "DR_CHK_ITEMS":
                                break;
                            default:
                                m_change_local = "";
                                break;

                        }



                        // The SET value is encrypted for the Audit row when it is under 32
                        // characters, so ss_no is stored in hex there. The snapshot value is
                        // already hex when encryption is on.
                        if ((tableField.ToLower().Trim() == "ss_no") && ifEncrypt(server, database))
                            if (prevalue.Trim() != "" && prevalue.Length < 32) { prevalue = encryptToHex(prevalue); }

                        // Layout: snapshot value first, then the SET value, each on its own "\r"
                        // line with the same prefix.
                        String audit_change = ("\r" + m_change + m_change_local + postvalue
                            + "\r" + m_change + m_change_local + prevalue
                            );

                        // 'E' marks an edited field. The link is put into the text directly; the
                        // other values are bound as parameters.
                        add_qry = ("Insert into Audit (dbf_name,dte,l_fromtablelink,field_name,type,change,l_patient,dr_id,initials) values ("
                            + "@dbf_name," + "getdate()," + value + ",@field_name,'E',@change,@l_patient,@dr_id,@initials)"
                            );
                        SqlCommand oInsert = new SqlCommand(add_qry, oConnection);
                        oInsert.Parameters.AddWithValue("@dbf_name", table);
                        oInsert.Parameters.AddWithValue("@field_name", tableField);
                        oInsert.Parameters.AddWithValue("@change", audit_change);
                        oInsert.Parameters.AddWithValue("@l_patient", l_patient);
                        oInsert.Parameters.AddWithValue("@dr_id", dr_id);
                        oInsert.Parameters.AddWithValue("@initials", user_init);
                        oInsert.CommandTimeout = 360;
                        oInsert.ExecuteNonQuery();

                    }  // for (i = 0; i < iLen ; i++)  - end of  key=val in cursor record set
                    // Moving to the next row happens here. The DR_CHK_ITEMS skip above moves on
                    // its own.
                    loRecordset.MoveNext();
                } //while (!(loRecordset.EOF))  = end of cursor

            }
            finally
            {
                oConnection.Close();
            }
     
        }

        /// <summary>
        /// Turns "DELETE FROM t WHERE cond" into "SELECT * FROM t WHERE cond" using the first FROM
        /// and the first WHERE. Example: "delete from contacts where link=9" gives "SELECT * FROM
        /// CONTACTS WHERE LINK=9".
        /// </summary>
        private ADODB.Recordset preDeleteRecordAudit(String SQL, String server, String database)
        {
            SQL = SQL.ToUpper();
            int j = SQL.IndexOf("FROM");
            int k = SQL.IndexOf("WHERE");
            // The text must contain WHERE after FROM, or the length goes negative and Substring
            // throws.
            String table = SQL.Substring(j + 4, k - j - 4).Trim();
            String link = SQL.Substring(k + 5).Trim();

            return (ADODB.Recordset)SimpleSelect(server, database, "SELECT * FROM " + table + " WHERE " + link);

        }

        /// <summary>
        /// Writes one Audit row of type 'D' per snapshot row. Its change text lists every non-empty
        /// column as name=value. It takes the doctor and patient from the row or from parent
        /// tables, and for DR_CHK and CHKLIST it also stamps the user on child-delete rows recorded
        /// in the last 30 seconds.
        /// </summary>
        private void postDeleteRecordAudit(String SQL, String server, String database, String user_init, ADODB.Recordset loRecordset)
        {
            String value, field, add_qry;
            SQL = SQL.ToUpper();
            int j = SQL.IndexOf("FROM");
            int k = SQL.IndexOf("WHERE");

            String table = SQL.Substring(j + 4, k - j - 4).Trim();

            String m_change;
            String m_dr_id = "";
            String m_patient = "";
            Boolean passed_delete_patient = false;
            // The column count is read once, since every row of one recordset has the same
            // columns.
            int field_count = loRecordset.Fields.Count;

            SqlConnection oConnection;

            if (sConnection == "")
                sConnection = GetConnectString(server, database, 1);
            oConnection = new SqlConnection(sConnection);
            oConnection.Open();

            try
            {
                while (!(loRecordset.EOF))
                {
                    // The change text starts with "\r", as the edit format does.
                    m_change = "\r";
                    try
                    {
                        value = loRecordset.Fields["link"].Value.ToString().Trim();
                    }
                    catch
                    {
                        value = "";
                    }

                    for (int i = 0; i < field_count; i++)
                    {

                        // Columns whose text is empty, including NULLs, are left out of the change
                        // text.
                        if (loRecordset.Fields[i].Value.ToString().Trim().Length > 0)
                        {
                            field = loRecordset.Fields[i].Name.Trim();
                            String field_value = loRecordset.Fields[i].Value.ToString().Trim();
                            // ss_no values under 32 characters are stored encrypted in the audit
                            // text.
                            if ((field.ToLower().Trim() == "ss_no") && ifEncrypt(server, database))
                                if (field_value.Trim() != "" && field_value.Length < 32) { field_value = encryptToHex(field_value); }
                            m_change = m_change + field + "=" + field_value + ",";
                        }
                        // These captures also see empty values, so an empty DR_ID column still
                        // sets m_dr_id.
                        if (loRecordset.Fields[i].Name.ToUpper().Trim() == "DR_ID")
                            m_dr_id = loRecordset.Fields[i].Value.ToString();
                        if (loRecordset.Fields[i].Name.ToUpper().Trim() == "L_PATIENT")
                        {
                            m_patient = loRecordset.Fields[i].Value.ToString().Trim();
                            passed_delete_patient = true;
                        }
                        if (loRecordset.Fields[i].Name.ToUpper().Trim() == "L_SF_POP")	// Hack L_SF_POP == L_PATIENT
                        {
                            if (!passed_delete_patient)
                                m_patient = loRecordset.Fields[i].Value.ToString().Trim();
                        }

                    }

                    // Tables without their own dr_id reach a doctor through a parent row, as in
                    // the update audit.
                    if (table == "CONTACTS" || table == "ADDRSERVICES")
                    {
                        String l_add1 = loRecordset.Fields["l_address1"].Value.ToString().Trim();
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select dr_id from address1 where link=" + l_add1);
                        if (!liditems.EOF)
                            m_dr_id = liditems.Fields["dr_id"].Value.ToString();
                    }
                    else if (table == "ADDRESS2")
                    {
                        String l_add2 = loRecordset.Fields["l_address"].Value.ToString().Trim();
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select dr_id from address1 where link=" + l_add2);
                        if (!liditems.EOF)
                            m_dr_id = liditems.Fields["dr_id"].Value.ToString();
                    }
                    else if (table == "GME_RES_PROG_REV")
                    {
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select dr_id from stfstatu where link=" + loRecordset.Fields["l_stfstatu"].Value.ToString().Trim());
                        if (!liditems.EOF)
                            m_dr_id = liditems.Fields["dr_id"].Value.ToString();
                    }
                    else if (table == "GME_RES_SUBPROG_REV")
                    {
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select dr_id from gme_schedule_block where link=" + loRecordset.Fields["l_gme_schedule_block"].Value.ToString().Trim());
                        if (!liditems.EOF)
                            m_dr_id = liditems.Fields["dr_id"].Value.ToString().Trim();
                    }
                    else if (table == "DR_CHK")
                    {
                        // For DR_CHK, a positive l_admit replaces the patient with the admission's
                        // patient.
                        int dr_chk_admit = 0;
                        if (loRecordset.Fields["l_admit"].Value != System.DBNull.Value)
                        {
                            if (int.TryParse(loRecordset.Fields["l_admit"].Value.ToString().Trim(), out dr_chk_admit) && dr_chk_admit>0)
                            {
                                // A SELECT without FROM just evaluates the expression; a missing
                                // admit row gives 0.
                                ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select case when ISNULL(" + dr_chk_admit.ToString() + ",0) > 0 then isnull((select l_patient from admit where link = " + dr_chk_admit.ToString() + " ),0) else 0 end as l_patient2");
                                int dr_chk_patient = 0;
                                if (!liditems.EOF)
                                {
                                    if (int.TryParse(liditems.Fields["l_patient2"].Value.ToString().Trim(), out dr_chk_patient))
                                    {
                                        try
                                        {
                                            m_patient = dr_chk_patient.ToString();
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        // Audit rows of type 'D' for dr_chk_items, written in the last 30 seconds,
                        // whose change text contains "l_dr_chk= " plus this link and a comma, get
                        // this user's initials.
                        SqlCommand oUpdate = new SqlCommand("update audit set initials = @initials where link in (select link from audit where dbf_name = 'dr_chk_items' and type = 'D' and change like '%l_dr_chk= " + value + ",%' and DATEDIFF(SECOND, dte, GETDATE()) < 30)", oConnection);
                        oUpdate.Parameters.AddWithValue("@initials", user_init);
                        oUpdate.CommandTimeout = 360;
                        oUpdate.ExecuteNonQuery();
                    }
                    else if (table == "CHKLIST")
                    {
                        // The same stamping for chklist_items rows that belong to a deleted
                        // checklist.
                        SqlCommand oUpdate = new SqlCommand("update audit set initials = @initials where link in (select link from audit where dbf_name = 'chklist_items' and type = 'D' and change like '%l_chklist= " + value + ",%' and DATEDIFF(SECOND, dte, GETDATE()) < 30)", oConnection);
                        oUpdate.Parameters.AddWithValue("@initials", user_init);
                        oUpdate.CommandTimeout = 360;
                        oUpdate.ExecuteNonQuery();
                    }

                    // 'D' marks a delete; field_name is empty because the whole row is in change.
                    add_qry = ("Insert into Audit (dbf_name,dte,l_fromtablelink,field_name,type,change,l_patient,dr_id,initials) values ("
                        + "@dbf_name," + "getdate()," + value + ",'','D',@change,@l_patient,@dr_id,@initials)"
                        );

                    SqlCommand oInsert = new SqlCommand(add_qry, oConnection);
                    oInsert.Parameters.AddWithValue("@dbf_name", table);
                    oInsert.Parameters.AddWithValue("@change", m_change);
                    oInsert.Parameters.AddWithValue("@l_patient", m_patient);
                    oInsert.Parameters.AddWithValue("@dr_id", m_dr_id);
                    oInsert.Parameters.AddWithValue("@initials", user_init);
                    oInsert.CommandTimeout = 360;
                    oInsert.ExecuteNonQuery();
                    // One Audit row is written per deleted row.
                    loRecordset.MoveNext();
                }  //while (!(loRecordset.EOF))  = end of cursor
            }
            finally
            {
                oConnection.Close();
            }
            
        }

        /// <summary>
        /// Writes Audit rows of type 'A' for an insert whose new link is llRet, as returned by
        /// Insert_Record. It finds the table in the statement text and looks up a doctor and
        /// patient for the new row.
        /// </summary>
        private void postInsertRecordAudit(String SQL, String server, String database, String user_init, String llRet)
        {
            SQL = SQL.ToUpper();
            int fullsql_len = SQL.Length;
            int j = SQL.IndexOf("INTO ");
            // Everything after "INTO " is kept, and the table name is cut from it below.
            String lctable_name = SQL.Substring(j + 5, fullsql_len - j - 5).Trim();

            int j1 = lctable_name.IndexOf("VALUES");
            String table = "";

            // Example: "INSERT INTO CONTACTS (A,B) VALUES (1,2)" cuts at VALUES and then at "(",
            // giving CONTACTS. Without VALUES, as in INSERT…SELECT, the name ends at the first
            // "(", or stays empty if there is none.
            if (j1 < 0)
            {
                j1 = lctable_name.IndexOf("(");
                if (j1 > -1)
                    table = lctable_name.Substring(0, j1).Trim();
            }
            else
            {
                lctable_name = lctable_name.Substring(0, j1);
                j1 = lctable_name.IndexOf("(");
                if (j1 > -1)
                    table = lctable_name.Substring(0, j1).Trim();
                else
                    table = lctable_name.Trim();
            }

            SqlConnection oConnection;

            if (sConnection == "")
                sConnection = GetConnectString(server, database, 1);
            oConnection = new SqlConnection(sConnection);
            oConnection.Open();

            try
            {
                // Inserts into the Audit table itself are never audited.
                if (!(table.Equals("AUDIT")))
                {
                    ADODB.Recordset loRecordset;

                    // A doctor lookup runs only when DR_ID appears anywhere in the upper-cased
                    // statement.
                    int j2 = SQL.IndexOf("DR_ID");
                    String dr_id = "";
                    if (j2 > -1)
                    {
                        loRecordset = (ADODB.Recordset)SimpleSelect(server, database, "select dr_id from " + table + " where link=" + llRet);
                        if (!loRecordset.EOF)
                            dr_id = loRecordset.Fields["dr_id"].Value.ToString();
                    }
                    int j3 = -1;
                    String patientFieldName = "l_patient";
                    // L_PATIENT is preferred; otherwise L_SF_POP is read under the alias
                    // l_patient.
                    if(SQL.IndexOf("L_PATIENT") > -1)
                    {
                        j3 = SQL.IndexOf("L_PATIENT");
                    }
                    else if(SQL.IndexOf("L_SF_POP") > -1)
                    {
                        j3 = SQL.IndexOf("L_SF_POP");
                        patientFieldName = "l_sf_pop";
                    }
                    String patient = "";
                    if (j3 > -1)
                    {
                        loRecordset = (ADODB.Recordset)SimpleSelect(server, database, "select " + patientFieldName + " as l_patient from " + table + " where link=" + llRet);
                        if (!loRecordset.EOF)
                            patient = loRecordset.Fields["l_patient"].Value.ToString().Trim();
                    }

                    // For PATIENT the new row is the patient.
                    if (table.Equals("PATIENT")) patient = llRet;

                    if (table.Equals("CONTACTS") || table.Equals("ADDRSERVICES"))
                    {
                        loRecordset = (ADODB.Recordset)SimpleSelect(server, database, "select l_address1 from " + table + " where link=" + llRet);
                        if (!loRecordset.EOF)
                        {
                            String l_add1 = loRecordset.Fields["l_address1"].Value.ToString().Trim();
                            loRecordset = (ADODB.Recordset)SimpleSelect(server, database, "select dr_id from address1 where link=" + l_add1);
                            if (!loRecordset.EOF)
                                dr_id = loRecordset.Fields["dr_id"].Value.ToString();
                        }
                    }
                    else if (table.Equals("ADDRESS2"))
                    {
                        loRecordset = (ADODB.Recordset)SimpleSelect(server, database, "select l_address from " + table + " where link=" + llRet);
                        if (!loRecordset.EOF)
                        {
                            String l_add2 = loRecordset.Fields["l_address"].Value.ToString().Trim();
                            loRecordset = (ADODB.Recordset)SimpleSelect(server, database, "select dr_id from address1 where link=" + l_add2);
                            if (!loRecordset.EOF)
                                dr_id = loRecordset.Fields["dr_id"].Value.ToString();
                        }
                    }
                    else if (table == "DR_CHK_ITEMS")
                    {
                        // Reaches the owning dr_chk through the new item's l_dr_chk.
                        loRecordset = (ADODB.Recordset)SimpleSelect(server, database, "select DR_ID,case when isnull(l_admit,0) > 0 then (select l_patient from admit where link = dr_chk.l_admit) else l_patient end as l_patient from DR_CHK,chklist where chklist.link=dr_chk.l_chklist and dr_chk.link = (SELECT l_dr_chk FROM dr_chk_items WHERE link = " + llRet + ")");
                        if (!loRecordset.EOF)
                        {
                            try
                            {
                                dr_id = loRecordset.Fields["dr_id"].Value.ToString();
                            }
                            catch { }
                            try
                            {
                                patient = loRecordset.Fields["l_patient"].Value.ToString().Trim();
                            }
                            catch { }
                        }
                    }
                    else if (table == "DR_CHK")
                    {
                        loRecordset = (ADODB.Recordset)SimpleSelect(server, database, "select case when ISNULL(l_admit,0) > 0 then (select l_patient from admit where link = dr_chk.l_admit) else dr_chk.l_patient end as l_patient, dr_chk.dr_id from dr_chk where link = " + llRet);
                        if (!loRecordset.EOF)
                        {
                            try
                            {
                                dr_id = loRecordset.Fields["dr_id"].Value.ToString();
                            }
                            catch { }
                            try
                            {
                                patient = loRecordset.Fields["l_patient"].Value.ToString().Trim();
                            }
                            catch { }
                        }
                    }
                    else if (table == "UTLZMGT" || table == "PAY_HIST")
                    {
                        // Only l_patient is selected here.
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select a.l_patient from " + table + " z join admit a on z.l_admit = a.link where z.link = " + llRet);
                        if (!liditems.EOF)
                        {
                            try
                            {
                                dr_id = liditems.Fields["dr_id"].Value.ToString();
                            }
                            catch { }
                            try
                            {
                                patient = liditems.Fields["l_patient"].Value.ToString().Trim();
                            }
                            catch { }
                        }
                    }
                    else if (table == "BLOODUSE" || table == "CASEREV" || table == "CLAIMS" || table == "CONSTAY" ||
                        table == "DRUGUSE" || table == "INCIDENT" || table == "INFESURV" || table == "MONITOR" || table == "PROC_PAT" || table == "UTILADM")
                    {
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select z.dr_id, a.l_patient from " + table + " z join admit a on z.l_admit = a.link where z.link = " + llRet);
                        if (!liditems.EOF)
                        {
                            try
                            {
                                dr_id = liditems.Fields["dr_id"].Value.ToString();
                            }
                            catch { }
                            try
                            {
                                patient = liditems.Fields["l_patient"].Value.ToString().Trim();
                            }
                            catch { }
                        }
                    }
                    else if (table == "ANSWERLINE")
                    {
                        ADODB.Recordset liditems = (ADODB.Recordset)SimpleSelect(server, database, "select m.dr_id, a.l_patient from " + table + " z join monitor m on z.l_monitor = m.link join admit a on m.l_admit = a.link where z.link = " + llRet);
                        if (!liditems.EOF)
                        {
                            try
                            {
                                dr_id = liditems.Fields["dr_id"].Value.ToString();
                            }
                            catch { }
                            try
                            {
                                patient = liditems.Fields["l_patient"].Value.ToString().Trim();
                            }
                            catch { }
                        }
                    }
                    // The final INSERT depends on whether the statement copied a group of rows
                    // with SELECT.
                    String add_qry = string.Empty;
                    // When items were copied with INSERT…SELECT, one 'A' row is written for every
                    // dr_chk_items row sharing the new row's l_dr_chk, not just for llRet.
                    if (table == "DR_CHK_ITEMS" && SQL.IndexOf("SELECT ") > 0)
                    {
                        add_qry = ("Insert into Audit (dbf_name,dte,l_fromtablelink,field_name,type,change,l_patient,dr_id,initials) " +
                                    " SELECT 'DR_CHK_ITEMS' AS dbf_name, getdate() AS dte, dci.link AS l_fromtablelink, '' AS field_name, 'A' AS [type], '' AS change, @l_patient AS l_patient, @dr_id AS dr_id, @initials AS Initials " +
                                    "FROM dr_chk_items AS dci WHERE dci.l_dr_chk in (SELECT l_dr_chk from dr_chk_items where link = " + llRet + ")");
                    }
                    else if(table == "CHKLIST_ITEMS" && SQL.IndexOf("SELECT ") > 0 && SQL.IndexOf("FROM CHKLIST_ITEMS WHERE L_CHKLIST") > 0)
                    {
                        add_qry = ("Insert into Audit (dbf_name,dte,l_fromtablelink,field_name,type,change,l_patient,dr_id,initials) " +
                                    " SELECT 'CHKLIST_ITEMS' AS dbf_name, getdate() AS dte, dci.link AS l_fromtablelink, '' AS field_name, 'A' AS [type], '' AS change, '' AS l_patient, '' AS dr_id, @initials AS Initials " +
                                    "FROM chklist_items AS dci WHERE dci.l_chklist in (SELECT l_chklist from chklist_items where link = " + llRet + ")");
                    }
                    else
                    {
                        // Single-row form: llRet is placed into the text as l_fromtablelink.
                        add_qry = ("Insert into Audit (dbf_name,dte,l_fromtablelink,field_name,type,change,l_patient,dr_id,initials) values ("
                            + "@dbf_name," + "getdate()," + llRet + ",'','A','',@l_patient,@dr_id,@initials)"
                            );
                    }
                    SqlCommand oInsert = new SqlCommand(add_qry, oConnection);
                    oInsert.Parameters.AddWithValue("@dbf_name", table);
                    oInsert.Parameters.AddWithValue("@l_patient", patient);
                    oInsert.Parameters.AddWithValue("@dr_id", dr_id);
                    oInsert.Parameters.AddWithValue("@initials", user_init);
                    oInsert.CommandTimeout = 360;
                    oInsert.ExecuteNonQuery();

                }  // if insertTableName != "AUDIT"
            }
            finally
            {
                oConnection.Close();
            }
        }

        /// <summary>
        /// Checks that a file created under the disk path path can be fetched through the web
        /// address httpPath. It returns "" on success, otherwise an error message. The test file is
        /// removed afterwards whatever the result.
        /// </summary>
        public string checkHttpAccess(string path, string httpPath)
        {
            string retStr = "";
            if (!path.EndsWith("\\"))
            {
                path += "\\";
            }

            // The random name uses Random seeded with the current millisecond.
            string fileName = "\\Echo" + new Random(DateTime.Now.Millisecond).Next(1000000000).ToString() + ".htm";

            StreamWriter sw;
            try
            {
                sw = File.CreateText(path + fileName);
                sw.Close();
            }
            catch
            {
                retStr = "Could not create temporary file at " + path + " for testing web path.";
            }

            if (retStr == "")
            {
                try
                {
                    System.Net.HttpWebRequest req = null;
                    System.Net.HttpWebResponse resp = null;

                    if (!httpPath.EndsWith("/"))
                    {
                        httpPath += "/";
                    }
                    // Any HTTP error status makes GetResponse throw, so its message becomes the
                    // result.
                    req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(httpPath + fileName);
                    resp = (System.Net.HttpWebResponse)req.GetResponse();
                    resp.Close();
                }
                catch (Exception e)
                {
                    retStr = e.Message;
                    // The placeholders {1} and {2} are returned as they are.
                    if (e.Message.IndexOf("404") > -1)
                    {
                        retStr += "<br style='display:block;'>This is most likely caused by a UNC or physical path in {1} and a web address in {2} that do not refer to the same location.";
                    }
                }

                // Deleting is best effort; failures are ignored.
                try
                {
                    File.Delete(path + fileName);
                }
                catch { }
            }


            return retStr;
        }


        /// <summary>
        /// Tests directory access: "r" lists the files, "w" creates and deletes a temp file. It
        /// returns "" on success or the exception message. Any other mode returns "" without
        /// checking.
        /// </summary>
        public string checkAccess(string path, string mode)
        {
            mode = mode.ToLower();

            string retStr = "";
            if (!path.EndsWith("\\"))
            {
                path += "\\";
            }

            // The mode is lower-cased above, so "R" and "W" also work.
            if (mode == "r")
            {
                try
                {
                    DirectoryInfo di;

                    di = new DirectoryInfo(path);

                    di.GetFiles();
                }
                catch (Exception e)
                {
                    retStr = e.Message;
                }
            }
            else if (mode == "w")
            {
                try
                {
                    // The name is random, so parallel checks are unlikely to collide.
                    string fileName = path + "\\Echo" + new Random(DateTime.Now.Millisecond).Next(1000000000).ToString() + ".tmp";
                    StreamWriter w = File.CreateText(fileName);
                    w.Close();

                    File.Delete(fileName);
                }
                catch (Exception e)
                {
                    retStr = e.Message;
                    // The temp file name is removed from the message so only the folder problem
                    // remains.
                    retStr = System.Text.RegularExpressions.Regex.Replace(retStr, "echo\\d+.tmp", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
            }

            return retStr;
        }

        /// <summary>
        /// Returns comma-separated key=value pairs: version constant, assembly path, size, last
        /// write time and current Windows user.
        /// </summary>
        public String GetVersion()
        {
            String llRet = "";

            String lcExe = System.Reflection.Assembly.GetExecutingAssembly().Location;

            FileInfo fi = new FileInfo(lcExe);

            // Integer division, so 150000 bytes reports "146 KB".
            String lcSize = Convert.ToString(fi.Length / 1024) + " KB";

            llRet = "Version=" + ECHOVERSION;
            llRet += ",File Location=" + lcExe;
            llRet += ",File Size=" + lcSize;
            llRet += ",File Last Modified=" + File.GetLastWriteTime(lcExe).ToString();
            llRet += ",User=" + System.Security.Principal.WindowsIdentity.GetCurrent().Name;

            return llRet;
        }

        /// <summary>
        /// Returns one of two fixed tokens, depending on whether the MD5 text of license equals
        /// brand.
        /// </summary>
        public String ChkBrand(String brand, String license) {
            String ret;

            // The comparison is exact and case-sensitive, so brand must use the same hex casing as
            // getMD5Hash.
            String md5Brand = HLSCryptoNet.Util.getMD5Hash(license);
            if (md5Brand.Equals(brand)) {
                ret="I4G8O1O5D2Y4A7Y9A9";
            } else {
                ret="N3O6N9O7T9G50302D6";
            }
            return ret;
        }

        /// <summary>
        /// Sets a new password for the external encoder. The folder comes from sysmsl.npdbfolder;
        /// if the encoder exits with "0", the encrypted password is stored in sysmsl2 and flagged
        /// as changed. It returns "0" or an error text.
        /// </summary>
        public string changeITPPassword(string server, string db, string newPass)
        {
            string retStr = "";
            HLSCryptoNet.AES enc = new HLSCryptoNet.AES();
            // Stored in hex; the plain value goes to the encoder.
            string encPass = enc.encryptToHex(newPass);

            // true selects npdbfolder from sysmsl as the working folder.
            retStr = updateITP(newPass, server, db, true);
            if (retStr == "0")
            {
                // reflect the change in Echo
                try
                {
                    SqlConnection conn = new SqlConnection(this.GetConnectString(server, db, 1));
                    conn.Open();
                    // The statement has no WHERE, so every sysmsl2 row gets the new value and the
                    // flag.
                    SqlCommand cmd = new SqlCommand("update sysmsl2 set ITPPass = '" + encPass + "', ITPPassChanged = 1", conn);
                    cmd.ExecuteNonQuery();

                    cmd = null;
                    conn.Close();
                    conn = null;
                }
                catch (Exception err)
                {
                    retStr = "Error updating password in Echo database: " + err.Message;
                }
            }
            return retStr;
        }


        /// <summary>
        /// Replays a pending password change. If sysmsl2 has exactly one row with ITPPassChanged
        /// set, its decrypted password is run through the encoder from npdbsqlfolder, and a "0"
        /// result clears the flag. It returns "" when nothing is pending.
        /// </summary>
        public string updateITP(string server, string db)
        {
            string retStr = "";
            bool itp_auto_change = false;
            string itp_pass = "";

            SqlConnection conn = new SqlConnection(this.GetConnectString(server, db, 1));

            try
            {
                conn.Open();
                SqlDataAdapter da = new SqlDataAdapter("select ITPPassChanged, ITPPass from sysmsl2", conn);
                DataTable dt = new DataTable();
                da.Fill(dt);

                // Zero or several rows leave the flag false, so nothing is replayed.
                if (dt.Rows.Count == 1)
                {
                    // A NULL flag makes this cast throw; the catch records the error and the flag
                    // stays false.
                    itp_auto_change = (bool)dt.Rows[0]["itppasschanged"];
                    itp_pass = dt.Rows[0]["itppass"].ToString();
                }
                dt = null;
                da = null;
            }
            catch (Exception err)
            {
                retStr = "Error accessing Echo database: " + err.Message;
            }

            // Reached only after conn opened successfully, because a failure above leaves the flag
            // false.
            if (itp_auto_change)
            {
                HLSCryptoNet.AES enc = new HLSCryptoNet.AES();
                retStr = updateITP(enc.decryptHex(itp_pass), server, db, false);

                if (retStr == "0")
                {
                    try
                    {
                        //unflag the changes flag
                        SqlCommand cmd = new SqlCommand("update sysmsl2 set ITPPassChanged = 0", conn);
                        // Clears the flag on every row, matching how changeITPPassword set it.
                        cmd.ExecuteNonQuery();
                        cmd = null;
                    }
                    catch (Exception err)
                    {
                        retStr = "Error updating Echo database: " + err.Message;
                    }
                }
            }

            // The connection may already be closed if opening it failed.
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
            }
            conn = null;

            return retStr;

        }


        /// <summary>
        /// Runs "java Encode &lt;password&gt;" in the folder read from the database and returns the
        /// exit code as text. "0" is success; other codes are described from npdb_itp_errors.
        /// </summary>
        private string updateITP(string newPass, string server, string db, bool webserv)
        {
            string retStr = "";
            string itp_dir = "";
            string qry = "";

            // webserv picks which settings table supplies the folder.
            if (webserv)
            {
                qry = "npdbfolder from sysmsl";
            }
            else
            {
                qry = "npdbsqlfolder from sysmsl3";
            }

            SqlConnection conn = new SqlConnection(this.GetConnectString(server, db, 1));
            SqlCommand cmd;
            try
            {
                conn.Open();
                cmd = new SqlCommand("select " + qry, conn);
                itp_dir = (string)cmd.ExecuteScalar();
                cmd = null;
            }
            catch (Exception err)
            {
                retStr = "Error retrieving NPDB path from Echo database: " + err.Message;
            }

            // If the folder query failed, itp_dir stays "", no process starts, and the error text
            // is returned.
            if (itp_dir != "")
            {
                // An empty password is passed as a quoted empty argument so Encode still gets one.
                if (newPass == "")
                {
                    newPass = "\"\"";
                }
                else
                {
                    // Applies the Windows argument quoting rules: backslashes before a quote are
                    // doubled and the quote escaped. Example: ab"c becomes ab\"c.
                    newPass = System.Text.RegularExpressions.Regex.Replace(newPass, @"(\\*)""", @"$1$1\""");
                    // Trailing backslashes are doubled so the closing quote is not escaped.
                    // Example: a\ becomes "a\\".
                    newPass = "\"" + System.Text.RegularExpressions.Regex.Replace(newPass, @"(\\+)$", "$1$1") + "\"";
                }

                System.Diagnostics.Process jeProcess = new System.Diagnostics.Process();
                System.Diagnostics.ProcessStartInfo jeParams = new System.Diagnostics.ProcessStartInfo();
                jeParams.WorkingDirectory = itp_dir;
                jeParams.UseShellExecute = false;
                jeParams.CreateNoWindow = true;
                // "java" is resolved through the process search path.
                jeParams.FileName = "java";
                jeParams.Arguments = "Encode " + newPass;
                jeProcess.StartInfo = jeParams;
                jeProcess.Start();
                // Waits with no time limit for the encoder to finish.
                jeProcess.WaitForExit();
                retStr = jeProcess.ExitCode.ToString();

                string err_desc;
                // The exit code text goes straight into the lookup query.
                if (retStr != "0")
                {
                    try
                    {
                        cmd = new SqlCommand("select descript from npdb_itp_errors where code = " + retStr, conn);
                        err_desc = (string)cmd.ExecuteScalar();
                        cmd = null;

                        // A missing row gives null; Trim then throws and the catch reports an
                        // unknown code.
                        if (err_desc.Trim() != "")
                        {
                            retStr = "ITP Error: " + retStr + " " + err_desc;
                        }
                        else
                        {
                            retStr = "Unknown ITP Error Code: " + retStr;

                        }
                    }
                    catch
                    {
                        retStr = "Unknown ITP Error Code: " + retStr;
                    }
                }

            }
            if (conn.State == ConnectionState.Open)
            {
                conn.Close();
            }
            conn = null;

            return retStr;


        }

        /// <summary>
        /// Encrypts every quoted literal written as ss_no = '…', with exactly one space on each
        /// side of "=". Example: "… where ss_no = '123'" becomes "… where ss_no = '&lt;hex&gt;'".
        /// </summary>
        protected String processSSN_forselect(String lcSelectString)
        {
            if (lcSelectString.ToLower().IndexOf("ss_no = ") > -1)
            {
                HLSCryptoNet.AES enc = new HLSCryptoNet.AES();
                String r = "";
                String workstr = lcSelectString;
                // Each pass moves the text up to and including the opening quote into r, encrypts
                // the literal and drops its closing quote into r.
                while (workstr.ToLower().IndexOf("ss_no = ") > -1)
                {
                    // The +9 is the length of "ss_no = '", so the literal starts right after it.
                    r += workstr.Substring(0, workstr.ToLower().IndexOf("ss_no = '") + 9);
                    workstr = workstr.Substring(workstr.ToLower().IndexOf("ss_no = '") + 9);
                    String lvstr = workstr.Substring(0, workstr.ToLower().IndexOf("'"));
                    r += enc.encryptToHex(lvstr) + "'";
                    workstr = workstr.Substring(workstr.ToLower().IndexOf("'") + 1);
                }

                lcSelectString = r + workstr;
            }

            return lcSelectString;
        }

        /// <summary>
        /// Rewrites the first ss_no='…' literal, written with no spaces, in the SET part. It acts
        /// only when "ss_no=" comes before "where", so an UPDATE without WHERE is left unchanged.
        /// Example: "set ss_no='123' where link=4" becomes "set ss_no='&lt;hex&gt;' where link=4".
        /// </summary>
        protected String processSSN_forupdate(String lcSQL) //ss_no used only once in update.
        {
            if (lcSQL.ToLower().IndexOf("ss_no=") > -1 && lcSQL.ToLower().IndexOf("ss_no=") < lcSQL.ToLower().IndexOf("where"))
            {
                HLSCryptoNet.AES enc = new HLSCryptoNet.AES();
                // d + 6 keeps "ss_no=" and d + 7 starts inside the quote.
                int d = lcSQL.ToLower().IndexOf("ss_no='");
                String prior = lcSQL.Substring(0, d + 6);
                String rest = lcSQL.Substring(d + 7);
                String lvstr = rest.Substring(0, rest.IndexOf("'"));
                // An empty literal stays ''. Unlike the insert form there is no length check, so
                // any non-empty value is encrypted.
                if (lvstr.Trim() != "")
                    prior = prior + "'" + enc.encryptToHex(lvstr) + "'";
                else
                    prior = prior + "'" + lvstr + "'";
                rest = rest.Substring(rest.IndexOf("'") + 1);
                prior = prior + rest;
                lcSQL = prior;
            }

            return lcSQL;
        }

        /// <summary>
        /// Rewrites "INSERT INTO t (cols) VALUES (vals)" so the value matching the ss_no column is
        /// encrypted. Columns and values are paired by position, and all other values are copied
        /// unchanged.
        /// </summary>
        protected String processSSN_forinsert(String InsertSQLString)
        {

            // The column list runs from the first "(" to the first ")", so column names cannot
            // contain parentheses.
            String first_part = InsertSQLString.Substring(0, InsertSQLString.IndexOf(")") + 1);
            String left_part = InsertSQLString.Substring(InsertSQLString.IndexOf("(") + 1, InsertSQLString.IndexOf(")") - InsertSQLString.IndexOf("(") - 1);
            String right_part = InsertSQLString.Substring(InsertSQLString.IndexOf(")") + 1);
            // first_part gains the text between the lists, such as " values ". The values span
            // from the next "(" to the last ")".
            first_part = first_part + right_part.Substring(0, right_part.IndexOf("("));
            right_part = right_part.Substring(right_part.IndexOf("(") + 1, right_part.LastIndexOf(")") - right_part.IndexOf("(") - 1);
            char[] splitter = { ',' };

            String[] lname = left_part.Split(splitter);
            // Splits on commas followed by an even number of quotes, that is commas outside string
            // literals. Example: "'A, B','123'" gives two values.
            String[] rvalue = System.Text.RegularExpressions.Regex.Split(right_part, ",(?=(?:[^']*'[^']*')*[^']*$)");

            right_part = "(";
            for (int i = 0; i < lname.Length; i++)
            {
                // Example: "(name,ss_no) values ('A, B','123')" gives "'<hex>'" as the second
                // value.
                if (lname[i].ToLower().Trim() == "ss_no")
                {
                    HLSCryptoNet.AES enc = new HLSCryptoNet.AES();
                    // Takes the text between the first and last quote, assuming the literal starts
                    // with its quote: "'123'" gives "123".
                    String lvstr = rvalue[i].Trim().Substring(rvalue[i].Trim().IndexOf("'") + 1, rvalue[i].Trim().LastIndexOf("'") - 1);
                    if (lvstr.Trim() != "" && lvstr.Trim().Length < 32) right_part = right_part + "'" + enc.encryptToHex(lvstr) + "',"; else right_part = right_part + "'" + lvstr + "',";
                }
                else
                    right_part = right_part + rvalue[i] + ",";
            }

            right_part = (right_part.TrimEnd(',')) + ")";
            InsertSQLString = first_part + right_part;

            return InsertSQLString;
        }


        /// <summary>
        /// Same rewrite as processSSN_forupdate for password='…', but every literal is encrypted,
        /// including an empty one.
        /// </summary>
        protected String processPW_forupdate(String lcSQL)
        {
            if (lcSQL.ToLower().IndexOf("password=") > -1 && lcSQL.ToLower().IndexOf("password=") < lcSQL.ToLower().IndexOf("where"))
            {
                HLSCryptoNet.AES enc = new HLSCryptoNet.AES();
                int d = lcSQL.ToLower().IndexOf("password='");
                String prior = lcSQL.Substring(0, d + 9);
                String rest = lcSQL.Substring(d + 10);
                String lvstr = rest.Substring(0, rest.IndexOf("'"));
                // d + 9 keeps "password=", and the encrypted value is put back between quotes.
                prior = prior + "'" + enc.encryptToHex(lvstr) + "'";
                rest = rest.Substring(rest.IndexOf("'") + 1);
                prior = prior + rest;
                lcSQL = prior;
            }

            return lcSQL;
        }

        /// <summary>
        /// Same positional rewrite as processSSN_forinsert for the password column.
        /// </summary>
        protected String processPW_forinsert(String InsertSQLString)
        {

            String first_part = InsertSQLString.Substring(0, InsertSQLString.IndexOf(")") + 1);
            String left_part = InsertSQLString.Substring(InsertSQLString.IndexOf("(") + 1, InsertSQLString.IndexOf(")") - InsertSQLString.IndexOf("(") - 1);
            String right_part = InsertSQLString.Substring(InsertSQLString.IndexOf(")") + 1);
            first_part = first_part + right_part.Substring(0, right_part.IndexOf("("));
            right_part = right_part.Substring(right_part.IndexOf("(") + 1, right_part.LastIndexOf(")") - right_part.IndexOf("(") - 1);
            char[] splitter = { ',' };

            String[] lname = left_part.Split(splitter);
            String[] rvalue = System.Text.RegularExpressions.Regex.Split(right_part, ",(?=(?:[^']*'[^']*')*[^']*$)");

            right_part = "(";
            for (int i = 0; i < lname.Length; i++)
            {
                if (lname[i].ToLower().Trim() == "password")
                {
                    HLSCryptoNet.AES enc = new HLSCryptoNet.AES();
                    String lvstr = rvalue[i].Trim().Substring(rvalue[i].Trim().IndexOf("'") + 1, rvalue[i].Trim().LastIndexOf("'") - 1);
                    // Encrypted whatever its length, unlike ss_no, so a value already in hex is
                    // encrypted again.
                    right_part = right_part + "'" + enc.encryptToHex(lvstr) + "',";
                }
                else
                    right_part = right_part + rvalue[i] + ",";
            }

            right_part = (right_part.TrimEnd(',')) + ")";
            InsertSQLString = first_part + right_part;

            return InsertSQLString;
        }

        /// <summary>
        /// Returns true only when the first row of sysmsl3 has encryptSSN reading "True", which is
        /// how ADO shows a set bit. Each call opens and closes its own ADODB connection.
        /// </summary>
        public bool ifEncrypt(String lcSrv, String lcDB)
        {
            ADODB.Recordset loResult = new ADODB.Recordset();
            bool ifencrypt = false;
            ADODB.CursorTypeEnum loCursorType;
            ADODB.LockTypeEnum loLocking;

            loCursorType = ADODB.CursorTypeEnum.adOpenStatic;
            loLocking = ADODB.LockTypeEnum.adLockBatchOptimistic;
            ADODB.Connection loConnection = new ADODB.Connection();
            loConnection.CommandTimeout = 120;
            // sConnection is stored without a provider, so SQLOLEDB is added for ADODB.
            if (sConnection != "")
            {
                loConnection.Open("Provider=SQLOLEDB.1;" + sConnection, "", "", 0);
            }
            else
                loConnection.Open(GetConnectString(lcSrv, lcDB, 0), "", "", 0);
            loResult.Open("select encryptSSN from sysmsl3", loConnection, loCursorType, loLocking, 0);
            // An empty sysmsl3 or any other value means no encryption.
            if (!loResult.EOF && loResult.Fields["encryptSSN"].Value.ToString().Trim() == "True") ifencrypt = true;
            loConnection.Close();
            return ifencrypt;
        }
        /// <summary>
        /// Each call creates a new AES object.
        /// </summary>
        public String encryptToHex(String inStr)
        {
            HLSCryptoNet.AES aesRij = new HLSCryptoNet.AES();
            return aesRij.encryptToHex(inStr);
        }
        /// <summary>
        /// Counterpart of encryptToHex, used when SSN values of 32 characters are read back.
        /// </summary>
        public String decryptHex(String hexString)
        {
            HLSCryptoNet.AES aesRij = new HLSCryptoNet.AES();
            return aesRij.decryptHex(hexString);
        }

        /// <summary>
        /// "1" encrypts, and "0" decrypts, every non-empty ss_no in patient, drname, stfstatu and
        /// cme_speaker. Each row is updated by link. It returns a status message, or the progress
        /// so far plus the error and the last SQL text.
        /// </summary>
        public String EncrDecr(String ifencrdecr)
        {
            String llRet = "";
            String llLimit = "";
            String sql = "";

            try
            {
                HLSCryptoNet.AES enc = new HLSCryptoNet.AES();
                sql = "select ss_no, link from patient where ss_no <> ''" + llLimit;
                DataTable ds = new DataTable();
                SqlDataAdapter myCommand1 = new SqlDataAdapter(sql, sConnection);
                myCommand1.SelectCommand.CommandTimeout = 300;
                myCommand1.Fill(ds);

                sql = "select ss_no, link from drname where ss_no <> ''" + llLimit;
                DataTable ds2 = new DataTable();
                SqlDataAdapter myCommand2 = new SqlDataAdapter(sql, sConnection);
                myCommand2.SelectCommand.CommandTimeout = 300;
                myCommand2.Fill(ds2);

                sql = "select ss_no, link from stfstatu where ss_no <> ''" + llLimit;
                DataTable ds3 = new DataTable();
                SqlDataAdapter myCommand3 = new SqlDataAdapter(sql, sConnection);
                myCommand3.SelectCommand.CommandTimeout = 300;
                myCommand3.Fill(ds3);

                sql = "select ss_no, link from cme_speaker where ss_no <> ''" + llLimit;
                DataTable ds4 = new DataTable();
                SqlDataAdapter myCommand4 = new SqlDataAdapter(sql, sConnection);
                myCommand4.SelectCommand.CommandTimeout = 300;
                myCommand4.Fill(ds4);

                // All four tables are read before any update, and one connection is reused for the
                // updates.
                SqlCommand lqUpd = new SqlCommand();
                SqlConnection loConnection = new SqlConnection(sConnection);
                loConnection.Open();
                lqUpd.Connection = loConnection;
                
                for (int i = 0; i < ds.Rows.Count; i++)
                {
                    sql = "";
                    // Any other argument runs the reads but builds no update.
                    if (ifencrdecr == "1")
                    {
                        // Length 32 marks a value as already encrypted, so a rerun does not
                        // encrypt twice.
                        if (ds.Rows[i]["ss_no"].ToString().Trim().Length != 32)
                            sql = "update patient set ss_no = '" + enc.encryptToHex(ds.Rows[i]["ss_no"].ToString().Trim()) + "' where link = " + ds.Rows[i]["link"].ToString().Trim();
                    }
                    else if (ifencrdecr == "0")
                    {
                        // Decrypted text may contain quotes, so they are doubled for the literal;
                        // hex needs no escaping.
                        if (ds.Rows[i]["ss_no"].ToString().Trim().Length == 32)
                            sql = "update patient set ss_no = '" + enc.decryptHex(ds.Rows[i]["ss_no"].ToString().Trim()).Replace("'", "''") + "' where link = " + ds.Rows[i]["link"].ToString().Trim();
                    }
                    if (sql != "")
                    {
                        lqUpd.CommandText = sql;
                        lqUpd.CommandTimeout = 360;
                        lqUpd.ExecuteNonQuery();
                    }
                }

                llRet = llRet + "Done with Patient encryption.<br>";

                for (int i = 0; i < ds2.Rows.Count; i++)
                {
                    sql = "";
                    if (ifencrdecr == "1")
                    {
                        if (ds2.Rows[i]["ss_no"].ToString().Trim().Length != 32)
                            sql = "update drname set ss_no = '" + enc.encryptToHex(ds2.Rows[i]["ss_no"].ToString().Trim()) + "' where link = " + ds2.Rows[i]["link"].ToString().Trim();
                    }
                    else if (ifencrdecr == "0")
                    {
                        if (ds2.Rows[i]["ss_no"].ToString().Trim().Length == 32)
                            sql = "update drname set ss_no = '" + enc.decryptHex(ds2.Rows[i]["ss_no"].ToString().Trim()).Replace("'", "''") + "' where link = " + ds2.Rows[i]["link"].ToString().Trim();
                    }

                    if (sql != "")
                    {
                        lqUpd.CommandText = sql;
                        lqUpd.CommandTimeout = 360;
                        lqUpd.ExecuteNonQuery();
                    }
                }

                llRet = llRet + "Done with drname encryption.<br>";

                for (int i = 0; i < ds3.Rows.Count; i++)
                {
                    sql = "";
                    if (ifencrdecr == "1")
                    {
                       if (ds3.Rows[i]["ss_no"].ToString().Trim().Length != 32)
                           sql = "update stfstatu set ss_no = '" + enc.encryptToHex(ds3.Rows[i]["ss_no"].ToString().Trim()) + "' where link = " + ds3.Rows[i]["link"].ToString().Trim();
                    }
                    else if (ifencrdecr == "0")
                    {
                        if (ds3.Rows[i]["ss_no"].ToString().Trim().Length == 32)
                           sql = "update stfstatu set ss_no = '" + enc.decryptHex(ds3.Rows[i]["ss_no"].ToString().Trim()).Replace("'", "''") + "' where link = " + ds3.Rows[i]["link"].ToString().Trim();
                    }

                    if (sql != "")
                    {
                        lqUpd.CommandText = sql;
                        lqUpd.CommandTimeout = 360;
                        lqUpd.ExecuteNonQuery();
                    }
                }

                llRet = llRet + "Done with stfstatu encryption.<br>";

                for (int i = 0; i < ds4.Rows.Count; i++)
                {
                    sql = "";
                    if (ifencrdecr == "1")
                    {
                        if (ds4.Rows[i]["ss_no"].ToString().Trim().Length != 32)
                            sql = "update cme_speaker set ss_no = '" + enc.encryptToHex(ds4.Rows[i]["ss_no"].ToString().Trim()) + "' where link = " + ds4.Rows[i]["link"].ToString().Trim();
                    }
                    else if (ifencrdecr == "0")
                    {
                        if (ds4.Rows[i]["ss_no"].ToString().Trim().Length == 32)
                            sql = "update cme_speaker set ss_no = '" + enc.decryptHex(ds4.Rows[i]["ss_no"].ToString().Trim()).Replace("'", "''") + "' where link = " + ds4.Rows[i]["link"].ToString().Trim();
                    }

                    if (sql != "")
                    {
                        lqUpd.CommandText = sql;
                        lqUpd.CommandTimeout = 360;
                        lqUpd.ExecuteNonQuery();
                    }
                }

                // The final message replaces the per-table progress lines.
                if (ifencrdecr == "1")
                    llRet = "All SSNs are now encrypted";

                if (ifencrdecr == "0")
                    llRet = "All SSNs are now decrypted";

                myCommand1.SelectCommand.Connection.Close();
                myCommand1.Dispose();
                myCommand2.SelectCommand.Connection.Close();
                myCommand2.Dispose();
                myCommand3.SelectCommand.Connection.Close();
                myCommand3.Dispose();
                loConnection.Close();
            }
            catch (Exception e)
            {
                // sql still holds the statement being built or run when the error occurred.
                llRet = llRet + "Error occured..." + e.Message + " <br> while trying to run<br>" + sql;
            }

            return llRet;
        }

        /// <summary>
        /// Sends one message through the given SMTP host with the process's network credentials. It
        /// returns false on any error and logs the error to the event log under the source "Echo".
        /// </summary>
        public bool sendEmail(string SMTPserver, string toAddress, string fromAddress, string subject, string body, string[] attArr, bool ifHTML)
        {
            bool flag = true;
            try
            {
                System.Net.Mail.SmtpClient sc = new System.Net.Mail.SmtpClient(SMTPserver);
                sc.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials; // what UseDefaultCredentials = true sets; Mono refuses that setter

                // Commas and semicolons both separate recipients.
                if (toAddress.IndexOf(",") > -1 || toAddress.IndexOf(";") > -1)
                {
                    toAddress = toAddress.Replace(",", ";");
                    char[] tos = { ';' };
                    string[] toArr = toAddress.Split(tos);

                    // The first entry becomes the main recipient, so a list starting with a
                    // separator gives "" here and the constructor throws into the catch.
                    using (System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage(fromAddress, toArr[0], subject, body))
                    {
                        for (int ii = 1; ii < toArr.Length; ii++)
                        {
                            if (toArr[ii].Trim() != "")
                            {
                                System.Net.Mail.MailAddress toAddr = new System.Net.Mail.MailAddress(toArr[ii].Trim());
                                msg.To.Add(toAddr);
                            }
                        }

                        // Paths that are empty or point to no file are skipped, not reported.
                        if (attArr != null)
                        {
                            foreach (string strAtt in attArr)
                            {
                                if (strAtt != "" && File.Exists(strAtt))
                                {
                                    System.Net.Mail.Attachment att = new System.Net.Mail.Attachment(strAtt);
                                    msg.Attachments.Add(att);
                                }
                            }
                        }
                        msg.IsBodyHtml = ifHTML;
                        sc.Send(msg);
                    }
                }
                else
                {
                    using (System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage(fromAddress, toAddress, subject, body))
                    {
                        if (attArr != null)
                        {
                            foreach (string strAtt in attArr)
                            {
                                if (strAtt != "" && File.Exists(strAtt))
                                {
                                    System.Net.Mail.Attachment att = new System.Net.Mail.Attachment(strAtt);
                                    msg.Attachments.Add(att);
                                }
                            }
                        }
                        msg.IsBodyHtml = ifHTML;
                        sc.Send(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged as Information, with the message and stack trace.
                flag = false;
                System.Diagnostics.EventLog el = new System.Diagnostics.EventLog();
                el.Source = "Echo";
                el.WriteEntry(ex.Message + "\n" + ex.StackTrace, System.Diagnostics.EventLogEntryType.Information);
                el.Close();
                el = null;
            }

            return flag;
        }

        /// <summary>
        /// Same as the first overload, with CC and BCC added. Errors here only return false and are
        /// not logged.
        /// </summary>
        public bool sendEmail(string SMTPserver, string toAddress, string fromAddress, string subject, string body, string[] attArr, bool ifHTML, string cc, string bcc)
        {
            bool flag = true;
            try
            {
                System.Net.Mail.SmtpClient sc = new System.Net.Mail.SmtpClient(SMTPserver);
                sc.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials; // what UseDefaultCredentials = true sets; Mono refuses that setter

                if (toAddress.IndexOf(",") > -1 || toAddress.IndexOf(";") > -1)
                {
                    toAddress = toAddress.Replace(",", ";");
                    char[] tos = { ';' };
                    string[] toArr = toAddress.Split(tos);

                    using (System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage(fromAddress, toArr[0], subject, body))
                    {
                        for (int ii = 1; ii < toArr.Length; ii++)
                        {
                            if (toArr[ii].Trim() != "")
                            {
                                System.Net.Mail.MailAddress toAddr = new System.Net.Mail.MailAddress(toArr[ii].Trim());
                                msg.To.Add(toAddr);
                            }
                        }

                        if (attArr != null)
                        {
                            foreach (string strAtt in attArr)
                            {
                                if (strAtt != "" && File.Exists(strAtt))
                                {
                                    System.Net.Mail.Attachment att = new System.Net.Mail.Attachment(strAtt);
                                    msg.Attachments.Add(att);
                                }
                            }
                        }
                        msg.IsBodyHtml = ifHTML;

                        // Add(string) accepts a comma-separated list, so cc and bcc may each name
                        // several addresses.
                        if (bcc != "")
                            msg.Bcc.Add(bcc);
                        if (cc != "")
                            msg.CC.Add(cc);

                        sc.Send(msg);
                    }
                }
                else
                {
                    using (System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage(fromAddress, toAddress, subject, body))
                    {
                        if (attArr != null)
                        {
                            foreach (string strAtt in attArr)
                            {
                                if (strAtt != "" && File.Exists(strAtt))
                                {
                                    System.Net.Mail.Attachment att = new System.Net.Mail.Attachment(strAtt);
                                    msg.Attachments.Add(att);
                                }
                            }
                        }
                        msg.IsBodyHtml = ifHTML;

                        if (bcc != "")
                            msg.Bcc.Add(bcc);
                        if (cc != "")
                            msg.CC.Add(cc);

                        sc.Send(msg);
                    }
                }
            }
            catch (Exception)
            {
                flag = false;
            }

            return flag;
        }
    }

}
