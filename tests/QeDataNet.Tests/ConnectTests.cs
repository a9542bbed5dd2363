/*
 * Checks the connection strings that Initialize and GetConnectString build from three kinds of
 * input: a bare server name, a caret-delimited SERVER/LOGIN/PASSWORD string, and a virtual path
 * plus folder whose web.config supplies the SQLAuth and Database settings. A second test checks
 * that a Windows-login connection can run statements.
 */
using System.IO;
using QeDataNet;
using Xunit;

namespace QeDataNet.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectionStringsFromServerNameSqlLoginAndVirtualPath()
        {
            SqlSelect plain = new SqlSelect();
            plain.Initialize("dbhost", "echo");
            // A bare server name gives integrated security, and without a timeout argument the
            // connection string uses 30.
            Assert.Equal("Data Source=dbhost;Initial Catalog=echo;Integrated Security=SSPI; Connection Timeout=30; Connection Lifetime=0", plain.sConnection);
            Assert.Equal("Provider=SQLOLEDB.1;Integrated Security=SSPI;Persist Security Info=False;Initial Catalog=echo;Data Source=dbhost;Connect Timeout=10", plain.GetConnectString("dbhost", "echo"));

            SqlSelect login = new SqlSelect();
            // The caret form fills sServer from its SERVER part and switches to User ID and
            // Password. Here the third argument, 15, appears as Connection Timeout.
            login.Initialize("^SERVER=127.0.0.1,1533^LOGIN=sa^PASSWORD=pw", "echo", 15, 60);
            Assert.Equal("127.0.0.1,1533", login.sServer);
            Assert.Equal("Persist Security Info=True;User ID=sa;Password=pw;Initial Catalog=echo;Data Source=127.0.0.1,1533;Connection Timeout=15;Connection Lifetime=0", login.sConnection);
            // For the caret form the OLE DB string has no Provider prefix and shows Connect
            // Timeout=10, the same as the bare-name form.
            Assert.Equal("Persist Security Info=True;User ID=sa;Password=pw;Initial Catalog=echo;Data Source=127.0.0.1,1533;Connect Timeout=10", login.GetConnectString("^SERVER=127.0.0.1,1533^LOGIN=sa^PASSWORD=pw", "echo", 1));

            string app = Path.Combine(Path.GetTempPath(), "qedatanet-app-" + Path.GetRandomFileName());
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "web.config"), "<configuration><appSettings><add key=\"SQLAuth\" value=\"^SERVER=127.0.0.1,1533^LOGIN=sa^PASSWORD=pw\" /><add key=\"Database\" value=\"echo\" /></appSettings></configuration>");
            SqlSelect web = new SqlSelect();
            // A path starting with "/" together with a folder reads web.config there. The result
            // equals the caret form but with the default timeout of 30, and the OLE DB string
            // gains the Provider prefix.
            web.Initialize("/app", app);
            Assert.Equal(login.sConnection.Replace("Connection Timeout=15", "Connection Timeout=30"), web.sConnection);
            Assert.Equal("Provider=SQLOLEDB.1;" + login.GetConnectString("^SERVER=127.0.0.1,1533^LOGIN=sa^PASSWORD=pw", "echo", 1), web.GetConnectString("/app", app));

            // When SQLAuth holds a plain server name, the result matches the bare-name connection
            // exactly.
            File.WriteAllText(Path.Combine(app, "web.config"), "<configuration><appSettings><add key=\"SQLAuth\" value=\"dbhost\" /><add key=\"Database\" value=\"echo\" /></appSettings></configuration>");
            web.Initialize("/app", app);
            Assert.Equal(plain.sConnection, web.sConnection);
        }
    
        [Fact]
        public void WindowsLoginReachesTheDatabase()
        {
            SqlSelect sql = StandIn.ConnectWindows("windows");
            sql.ExecCommand2("insert into patient (last_name) values ('Kent')");
            Assert.Equal("Kent", sql.SimpleSelect("select last_name from patient").Rows[0][0]);
        }
    }
}
