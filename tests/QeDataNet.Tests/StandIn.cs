using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using QeDataNet;

namespace QeDataNet.Tests
{
    // Starts the SQL Server stand-in once for the test run, with a fresh data folder.
    public static class StandIn
    {
        public static readonly int Port;
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "qedatanet-tests-" + Path.GetRandomFileName());

        static StandIn()
        {
            TcpListener listener = SqlServerStandIn.Program.Start(0, Folder);
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Windows logins (a plain server name, and every look-up through sServer): gss-ntlmssp takes the credential from here.
            string users = Path.Combine(Folder, "ntlm-users");
            File.WriteAllText(users, "QEDATANET:tester:secret\n");
            Environment.SetEnvironmentVariable("NTLM_USER_FILE", users);
        }

        public static string Login => "^SERVER=127.0.0.1," + Port + "^LOGIN=sa^PASSWORD=any";

        public static SqlSelect ConnectWindows(string database)
        {
            SqlSelect sql = new SqlSelect();
            sql.Initialize("127.0.0.1," + Port, database);
            return sql;
        }

        // Each test takes a database of its own, so tests do not see each other's rows.
        public static SqlSelect Connect(string database)
        {
            SqlSelect sql = new SqlSelect();
            sql.Initialize(Login, database);
            return sql;
        }
    }
}
