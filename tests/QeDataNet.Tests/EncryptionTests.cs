/*
 * Checks SSN and password encryption. Once sysmsl3.encryptSSN is set, ss_no values written through
 * the data methods are stored as 32-character hex, and plain reads of ss_no come back decrypted.
 * Aliasing the column "as stored" returns the raw value for decryptHex to check. EncrDecr converts
 * every stored SSN in several tables in bulk, and syslogin passwords are encrypted without any
 * flag.
 */
using System.Data;
using System.Linq;
using QeDataNet;
using Xunit;

namespace QeDataNet.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void SsnIsEncryptedWhenStoredAndDecryptedWhenRead()
        {
            SqlSelect sql = StandIn.Connect("ssn");
            // ifEncrypt reports the flag just set through the login form.
            sql.ExecCommand2("update sysmsl3 set encryptSSN = 1");
            Assert.True(sql.ifEncrypt(StandIn.Login, "ssn"));
            // The comma inside 'Lane, Ann' checks that encrypting ss_no leaves the neighbouring
            // values intact.
            sql.ExecCommand2("insert into patient (last_name, ss_no) values ('Lane, Ann', '123-45-6789')");
            Assert.Equal("123-45-6789", sql.decryptHex((string)sql.SimpleSelect("select ss_no as stored from patient").Rows[0][0]));
            Assert.Equal("Lane, Ann", sql.SimpleSelect("select last_name from patient").Rows[0][0]);
            sql.ExecCommand2("update patient set ss_no='987-65-4321' where link = 1");

            string stored = (string)sql.SimpleSelect("select ss_no as stored from patient").Rows[0][0];
            // The 11-character SSN is stored as 32 hex characters.
            Assert.Equal(32, stored.Length);
            Assert.Equal("987-65-4321", sql.decryptHex(stored));
            // Selecting ss_no under its own name decrypts it in a DataTable, and the next lines
            // show the same in a Recordset, with and without a where clause.
            Assert.Equal("987-65-4321", sql.SimpleSelect("select link, ss_no from patient").Rows[0]["ss_no"]);
            ADODB.Recordset rs = (ADODB.Recordset)sql.SimpleSelect(StandIn.Login, "ssn", "select ss_no from patient where link = 1");
            Assert.Equal("987-65-4321", rs.Fields["ss_no"].Value);
            rs = (ADODB.Recordset)sql.SimpleSelect(StandIn.Login, "ssn", "select ss_no from patient");
            Assert.Equal("987-65-4321", rs.Fields["ss_no"].Value);
            // The where clause compares against the plain SSN yet finds the encrypted row.
            Assert.Equal(1, sql.SimpleSelect("select link from patient where ss_no = '987-65-4321'").Rows.Count);
        }

        [Fact]
        public void EncrDecrSwitchesEveryStoredSsn()
        {
            // The flag is never set in this test, so the inserts store plain text, as the first
            // check shows.
            SqlSelect sql = StandIn.Connect("ssnbulk");
            string[] tables = { "patient", "drname", "stfstatu", "cme_speaker" };
            foreach (string table in tables)
                sql.ExecCommand2("insert into " + table + " (ss_no) values ('111-22-3333')");
            string[] Stored() => tables.Select(t => (string)sql.SimpleSelect("select ss_no as stored from " + t).Rows[0][0]).ToArray();
            Assert.All(Stored(), s => Assert.Equal("111-22-3333", s));

            Assert.Equal("All SSNs are now encrypted", sql.EncrDecr("1"));
            // A second "1" reports the same message, and the values still equal a single
            // encryptToHex of the plain SSN, so they are not encrypted twice. The comparison also
            // relies on encryptToHex giving the same output for the same input.
            Assert.Equal("All SSNs are now encrypted", sql.EncrDecr("1"));
            Assert.All(Stored(), s => Assert.Equal(sql.encryptToHex("111-22-3333"), s));
            Assert.Equal("All SSNs are now decrypted", sql.EncrDecr("0"));
            Assert.All(Stored(), s => Assert.Equal("111-22-3333", s));
        }

        [Fact]
        public void SysloginPasswordsAreStoredEncrypted()
        {
            SqlSelect sql = StandIn.Connect("logins");
            // Passwords are encrypted on insert with no flag set, and the comma in the value
            // survives.
            sql.ExecCommand2("insert into syslogin (password) values ('se,cret')");
            Assert.Equal("se,cret", sql.decryptHex((string)sql.SimpleSelect("select password from syslogin").Rows[0][0]));
            // UpdateTable encrypts the new password as well.
            sql.UpdateTable(StandIn.Login, "logins", "update syslogin set password='changed' where link = 1");
            Assert.Equal("changed", sql.decryptHex((string)sql.SimpleSelect("select password from syslogin").Rows[0][0]));
        }
    }
}
