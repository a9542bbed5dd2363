/*
 * Tests that the audited variants of the statement methods write one row per change to the audit
 * table, tagged with the caller's initials. Each test seeds rows with an unaudited call, runs
 * audited calls, and then compares the whole trail at once through AuditRows. The trail records
 * edits per field, inserts and deletes per row, and a refused statement only when the database
 * refuses it with the Checklists reminder.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using QeDataNet;
using Xunit;

namespace QeDataNet.Tests
{
    public class AuditTests
    {
        /// <summary>
        /// Joins each audit row's seven columns with commas, ordered by link so rows appear in the
        /// order they were written. An edit's change column reads "\rold\rnew", and a delete's
        /// lists the removed row as name=value pairs.
        /// </summary>
        static string[] AuditRows(SqlSelect sql)
        {
            return sql.SimpleSelect("select dbf_name, l_fromtablelink, field_name, [type], change, dr_id, initials from audit order by link")
                .Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)).ToArray();
        }

        [Fact]
        public void AuditedCallsWithASqlLoginWriteOneRowPerChange()
        {
            SqlSelect sql = new SqlSelect();
            // The seed insert goes through the unaudited call, so the first expected audit row is
            // the update below.
            sql.ExecCommand2(StandIn.Login, "audit", "insert into drname (dr_id, last_name, ss_no) values ('D1', 'Cole', '111')");

            // One update that sets two columns yields two E rows, one per field, and both carry
            // dr_id D1 read from the row that changed.
            sql.ExecCommand2_Audit("AB", StandIn.Login, "audit", "update drname set last_name = 'Cook', ss_no = '222' where link = 1");
            // The returned link (2) feeds the delete below. The insert is logged as a single A row
            // with empty field and change columns.
            int link = sql.Insert_Record_Audit("AB", StandIn.Login, "audit", "insert into drname (dr_id, last_name) values ('D2', 'Dunn')");
            sql.ExecCommand2_Audit("AB", StandIn.Login, "audit", "delete from drname where link = " + link);
            // The audit row carries the initials passed to each call, so this row shows CD while
            // the earlier ones show AB.
            sql.UpdateTable_Audit("CD", StandIn.Login, "audit", "update drname set last_name = 'Cobb' where link = 1");

            Assert.Equal(new[] {
                "DRNAME,1,last_name,E,\rCole\rCook,D1,AB",
                "DRNAME,1,ss_no,E,\r111\r222,D1,AB",
                "DRNAME,2,,A,,D2,AB",
                "DRNAME,2,,D,\rlink=2,dr_id=D2,last_name=Dunn,,D2,AB",
                "DRNAME,1,last_name,E,\rCook\rCobb,D1,CD" }, AuditRows(sql));
        }

        [Fact]
        public void InstanceAuditCallsLookUpThroughTheWindowsLogin()
        {
            SqlSelect sql = StandIn.Connect("auditinstance");
            sql.ExecCommand2("insert into drname (dr_id, last_name) values ('D1', 'Cole')");

            // The instance forms take no login or database and write rows of the same shape as the
            // login forms.
            sql.ExecCommand2_Audit("EF", "update drname set last_name = 'Cook' where link = 1");
            sql.Insert_Record_Audit("EF", "insert into drname (dr_id, last_name) values ('D2', 'Dunn')");
            // SimpleSelect_Audit also accepts update, insert and delete statements and audits each
            // in the same way as the other calls.
            sql.SimpleSelect_Audit("EF", "update drname set last_name = 'Cobb' where link = 1");
            sql.SimpleSelect_Audit("EF", "insert into drname (dr_id, last_name) values ('D3', 'Eck')");
            sql.SimpleSelect_Audit("EF", "delete from drname where link = 3");

            Assert.Equal(new[] {
                "DRNAME,1,last_name,E,\rCole\rCook,D1,EF",
                "DRNAME,2,,A,,D2,EF",
                "DRNAME,1,last_name,E,\rCook\rCobb,D1,EF",
                "DRNAME,3,,A,,D3,EF",
                "DRNAME,3,,D,\rlink=3,dr_id=D3,last_name=Eck,,D3,EF" }, AuditRows(sql));
            // Given a plain select, SimpleSelect_Audit still returns the query's table.
            Assert.Equal("Cobb", sql.SimpleSelect_Audit("EF", "select last_name from drname").Rows[0][0]);
        }

        [Fact]
        public void FailedStatementIsAuditedOnlyForTheChecklistReminder()
        {
            SqlSelect sql = new SqlSelect();
            sql.ExecCommand2(StandIn.Login, "auditerrors", "insert into drname (dr_id, last_name) values ('D1', 'Cole')");
            // The database refuses the update with the reminder (the stand-in runs the trigger on SQLite).
            sql.ExecCommand2(StandIn.Login, "auditerrors", "CREATE TRIGGER reminder BEFORE UPDATE ON drname WHEN NEW.last_name = 'Cook' " +
                "BEGIN SELECT RAISE(ABORT, 'Be sure that the missing piece of information is recorded in Checklists.'); END");

            // The trigger's message reaches the caller unchanged as the first error of the
            // SqlException.
            SqlException reminder = Assert.Throws<SqlException>(() =>
                sql.ExecCommand2_Audit("GH", StandIn.Login, "auditerrors", "update drname set last_name = 'Cook' where link = 1"));
            Assert.Equal("Be sure that the missing piece of information is recorded in Checklists.", reminder.Errors[0].Message);
            // An update naming an unknown column also throws, but it adds nothing to the trail
            // checked below.
            Assert.Throws<SqlException>(() =>
                sql.ExecCommand2_Audit("GH", StandIn.Login, "auditerrors", "update drname set no_such_field = 'x' where link = 1"));

            // Only the update refused with the reminder left a row, and it records the change that
            // was attempted.
            Assert.Equal(new[] { "DRNAME,1,last_name,E,\rCole\rCook,D1,GH" }, AuditRows(sql));
        }
    }
}
