/*
 * Checks that UpdateTable saves an edited row and an added row through a select keyed on link, and
 * returns every row the select yields.
 */
using System.Data;
using System.Linq;
using QeDataNet;
using Xunit;

namespace QeDataNet.Tests
{
    public class UpdateViewTests
    {
        [Fact]
        public void UpdateTableSavesChangedAndAddedRowsThroughTheView()
        {
            SqlSelect sql = StandIn.Connect("view");
            foreach (string row in new[] { "('D1', 'Cole')", "('D2', 'Dunn')", "('D3', 'Eck')" })
                sql.ExecCommand2("insert into drname (dr_id, last_name) values " + row);
            // Only link 2 is fetched, so rows 1 and 3 must come back untouched.
            DataTable changes = sql.SimpleSelect("select link, dr_id, last_name from drname where link = 2");
            changes.Rows[0]["last_name"] = "Dunne";
            // A null link leaves the key to the database; after three inserts it becomes 4.
            changes.Rows.Add(null, "D4", "Fox");

            DataTable result = sql.UpdateTable("select link, dr_id, last_name from drname", changes, "link");

            Assert.Equal(new[] { "Cole", "Dunne", "Eck", "Fox" }, result.Rows.Cast<DataRow>().Select(r => r["last_name"]));
            DataTable saved = sql.SimpleSelect("select link, dr_id, last_name from drname order by link");
            Assert.Equal(new[] { "1 D1 Cole", "2 D2 Dunne", "3 D3 Eck", "4 D4 Fox" },
                saved.Rows.Cast<DataRow>().Select(r => r["link"] + " " + r["dr_id"] + " " + r["last_name"]));
        }
    }
}
