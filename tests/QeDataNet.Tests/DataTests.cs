/*
 * Tests the data methods of SqlSelect. Most of them come in two forms, an instance call on a
 * connected object and a call that takes a login and database name. The tests write through one
 * form and read back through the other, which shows that both forms reach the same database. They
 * cover statements, DataTable and DataSet reads, ADO recordsets, binary updates, identity links,
 * stored procedures with pipe-delimited parameters, and the database errors that reach the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using QeDataNet;
using Xunit;

namespace QeDataNet.Tests
{
    public class DataTests
    {
        [Fact]
        public void ExecCommand2RunsStatementsInBothForms()
        {
            SqlSelect sql = StandIn.Connect("statements");
            sql.ExecCommand2("insert into patient (last_name) values ('Adams')");
            // The login form returns the affected row count as a string, here "1" for the single
            // matching row.
            Assert.Equal("1", new SqlSelect().ExecCommand2(StandIn.Login, "statements", "update patient set last_name = 'Baker' where last_name = 'Adams'"));
            Assert.Equal("Baker", sql.SimpleSelect("select last_name from patient").Rows[0][0]);
        }

        [Fact]
        public void SimpleSelectFillsADataTable()
        {
            SqlSelect sql = StandIn.Connect("datatable");
            sql.ExecCommand2("insert into drname (dr_id, last_name) values ('D1', 'Cole')");
            DataTable table = sql.SimpleSelect("select link, dr_id, last_name from drname");
            Assert.Single(table.Rows);
            // The identity column comes back as int rather than as text.
            Assert.Equal(typeof(int), table.Columns["link"].DataType);
            Assert.Equal("Cole", table.Rows[0]["last_name"]);
        }
    
        [Fact]
        public void SimpleSelectOpensARecordsetInBothCursorForms()
        {
            SqlSelect sql = StandIn.Connect("recordset");
            sql.ExecCommand2("insert into drname (dr_id, last_name) values ('D1', 'Cole')");
            sql.ExecCommand2("insert into drname (dr_id, last_name) values ('D2', 'Dunn')");
            // The three-argument form returns an object that casts to an ADO Recordset. It is
            // positioned on the first row, and field lookup ignores case, as "LAST_NAME" shows.
            ADODB.Recordset all = (ADODB.Recordset)sql.SimpleSelect(StandIn.Login, "recordset", "select dr_id, last_name from drname order by dr_id");
            Assert.Equal("Cole", all.Fields["LAST_NAME"].Value);
            all.MoveNext();
            Assert.Equal("D2", all.Fields[0].Value);
            all.MoveNext();
            Assert.True(all.EOF);
            // The two trailing integers still yield a Recordset, and a query that matches nothing
            // starts at EOF.
            ADODB.Recordset readOnly = (ADODB.Recordset)sql.SimpleSelect(StandIn.Login, "recordset", "select last_name from drname where dr_id = 'D9'", 1, 1);
            Assert.True(readOnly.EOF);
        }

        [Fact]
        public void SelectIntoDataSetNamesTheTable()
        {
            SqlSelect sql = StandIn.Connect("dataset");
            sql.ExecCommand2("insert into patient (last_name) values ('Evans')");
            // The third argument becomes the table's name inside the DataSet.
            DataSet ds = sql.SelectIntoDataSet(new DataSet(), "select last_name from patient", "patients");
            Assert.Equal("Evans", ds.Tables["patients"].Rows[0]["last_name"]);
        }

        [Fact]
        public void UpdateTableRunsAnUpdate()
        {
            SqlSelect sql = StandIn.Connect("updates");
            sql.ExecCommand2("insert into patient (last_name) values ('Ford')");
            new SqlSelect().UpdateTable(StandIn.Login, "updates", "update patient set last_name = 'Grant' where link = 1");
            Assert.Equal("Grant", sql.SimpleSelect("select last_name from patient where link = 1").Rows[0][0]);
        }

        [Fact]
        public void UpdateBinaryStoresBytesOverEightThousand()
        {
            SqlSelect sql = StandIn.Connect("binary");
            sql.ExecCommand2("create table document (link int IDENTITY(1,1) PRIMARY KEY, content varbinary(max) NULL)");
            sql.ExecCommand2("insert into document (content) values (NULL)");
            // 20000 bytes is well past eight thousand. Random seeded with 8 makes the same bytes
            // on every run.
            byte[] bytes = new byte[20000];
            new Random(8).NextBytes(bytes);
            sql.UpdateBinary("update document set content = @content where link = 1", "@content", bytes);
            Assert.Equal(bytes, (byte[])sql.SimpleSelect("select content from document").Rows[0][0]);
            // The login form overwrites the same row with two bytes, showing that the value is
            // replaced rather than appended.
            new SqlSelect().UpdateBinary(StandIn.Login, "binary", "update document set content = @content where link = 1", "@content", new byte[] { 1, 2 });
            Assert.Equal(new byte[] { 1, 2 }, (byte[])sql.SimpleSelect("select content from document").Rows[0][0]);
        }

        [Fact]
        public void InsertRecordReturnsTheNewLinkInBothForms()
        {
            SqlSelect sql = StandIn.Connect("inserts");
            // A fresh database hands out link 1, and the login form's insert then gets 2.
            Assert.Equal(1, sql.Insert_Record("insert into patient (last_name) values ('Hall')"));
            Assert.Equal(2, new SqlSelect().Insert_Record(StandIn.Login, "inserts", "insert into patient (last_name) values ('Irwin')"));
            Assert.Equal("Irwin", sql.SimpleSelect("select last_name from patient where link = 2").Rows[0][0]);
        }

        [Fact]
        public void ExecStoredPassesPipeDelimitedParametersAndReadsTheReturnValue()
        {
            SqlSelect sql = StandIn.Connect("stored");
            // The parameter string holds five pipe-separated fields per parameter: name, type,
            // direction, size and value. The return-value parameter leaves size and value empty.
            string result = sql.ExecSTORED(StandIn.Login, "stored", "Insert_record", 30,
                "@inSQLString|adVarChar|adParamInput|8000|insert into patient (last_name) values ('Jones')|@RETURN_VALUE|adInteger|adParamReturnValue||");
            // The result starts with 0 and then lists the return parameter as name|value|. Its
            // value, 1, matches the link the inserted row is read back by below.
            Assert.Equal("0@RETURN_VALUE|1|", result);
            Assert.Equal("Jones", sql.SimpleSelect("select last_name from patient where link = 1").Rows[0][0]);
        }

        [Fact]
        public void RefusedStatementReachesTheCallerWithTheDatabaseMessage()
        {
            SqlSelect sql = StandIn.Connect("errors");
            // The database's own message is kept in the SqlException message.
            SqlException e = Assert.Throws<SqlException>(() => sql.ExecCommand2("insert into nosuchtable (a) values (1)"));
            Assert.Contains("no such table: nosuchtable", e.Message);
        }
    }
}
