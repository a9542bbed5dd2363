/*
 * Checks that changeITPPassword stores a new ITP password hex-encrypted in sysmsl2, sets
 * ITPPassChanged and leaves it in the folder named by sysmsl.npdbfolder. It then checks that
 * updateITP copies the password into the sysmsl3.npdbsqlfolder folder and clears the flag, and
 * that a rejected password returns its text from npdb_itp_errors.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using QeDataNet;
using Xunit;

namespace QeDataNet.Tests
{
    public class ItpTests
    {
        // A folder holding the ITP stand-in's Encode class, compiled there.
        static string ItpFolder()
        {
            // The random name gives each call its own folder, so the web and database file checks
            // below cannot read each other's file.
            string folder = Path.Combine(StandIn.Folder, "itp-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // Encode.java is taken from the test output directory; javac must be on the path.
            Process javac = Process.Start(new ProcessStartInfo("javac", "-d \"" + folder + "\" \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Encode.java") + "\"") { UseShellExecute = false });
            javac.WaitForExit();
            Assert.Equal(0, javac.ExitCode);
            return folder;
        }

        [Fact]
        public void ChangedItpPasswordIsStoredAndPassedOn()
        {
            SqlSelect sql = StandIn.Connect("itp");
            string web = ItpFolder(), database = ItpFolder();
            sql.ExecCommand2("update sysmsl set npdbfolder = '" + web + "'");
            sql.ExecCommand2("update sysmsl3 set npdbsqlfolder = '" + database + "'");

            // "0" is the success result of both ITP calls.
            Assert.Equal("0", sql.changeITPPassword(StandIn.Login, "itp", "n3w Pass"));
            Assert.Equal("n3w Pass", File.ReadAllText(Path.Combine(web, "itp-password")));
            DataRow stored = sql.SimpleSelect("select ITPPass, ITPPassChanged from sysmsl2").Rows[0];
            Assert.Equal("n3w Pass", sql.decryptHex((string)stored["ITPPass"]));
            Assert.True((bool)stored["ITPPassChanged"]);

            Assert.Equal("0", sql.updateITP(StandIn.Login, "itp"));
            Assert.Equal("n3w Pass", File.ReadAllText(Path.Combine(database, "itp-password")));
            Assert.False((bool)sql.SimpleSelect("select ITPPassChanged from sysmsl2").Rows[0][0]);

            // The error text is built as code then descript from this table, so the row must exist
            // before the empty password is tried.
            sql.ExecCommand2("insert into npdb_itp_errors (code, descript) values (3, 'Password may not be empty')");
            Assert.Equal("ITP Error: 3 Password may not be empty", sql.changeITPPassword(StandIn.Login, "itp", ""));
        }
    }
}
