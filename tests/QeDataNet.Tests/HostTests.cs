/*
 * Tests the host-facing helpers of SqlSelect against local peers. ReceiveMail runs an SMTP
 * responder on a background thread and hands back the list it fills, one entry per finished
 * session, for sendEmail to deliver to. A throwaway HttpListener answers only for files that exist
 * in one folder, so checkHttpAccess can be told whether a folder and an address are the same
 * place. The remaining tests cover folder access checks, the version string and the brand check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using QeDataNet;
using Xunit;

namespace QeDataNet.Tests
{
    public class HostTests
    {
        // A few-line SMTP peer on 127.0.0.1:25 that keeps each message's envelope and data.
        static List<string> ReceiveMail(TcpListener listener)
        {
            // The list is shared with the background thread, which adds to it under a lock.
            List<string> received = new List<string>();
            new Thread(() =>
            {
                try
                {
                    // Serves one client after another. Once the listener is stopped,
                    // AcceptTcpClient throws, and the empty catch ends the thread.
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (StreamReader reader = new StreamReader(client.GetStream()))
                        using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                        {
                            StringBuilder message = new StringBuilder();
                            writer.WriteLine("220 test");
                            // Every command line is kept, including RCPT TO and DATA. After DATA,
                            // body lines are kept up to the lone "." line, and the single 250 ok
                            // that follows acknowledges the end of the data.
                            for (string line; (line = reader.ReadLine()) != null && line != "QUIT";)
                            {
                                message.AppendLine(line);
                                if (line == "DATA")
                                {
                                    writer.WriteLine("354 go on");
                                    while ((line = reader.ReadLine()) != ".") message.AppendLine(line);
                                }
                                writer.WriteLine("250 ok");
                            }
                            writer.WriteLine("221 bye");
                            // A message is added only after QUIT or end of stream, so the list
                            // grows by one complete session at a time.
                            lock (received) received.Add(message.ToString());
                        }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return received;
        }

        [Fact]
        public void SendEmailDeliversToEveryRecipientOrReturnsFalse()
        {
            string attachment = Path.Combine(StandIn.Folder, "report.txt");
            File.WriteAllText(attachment, "attached text");
            // sendEmail receives only the host name, so its mail has to go to the default SMTP
            // port 25 on loopback.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
            listener.Start();
            List<string> received = ReceiveMail(listener);
            SqlSelect sql = new SqlSelect();

            // The semicolon-separated addresses each become their own RCPT TO. The attachment
            // shows up by file name and as the Base64 of its UTF-8 text.
            Assert.True(sql.sendEmail("127.0.0.1", "a@x.org;b@x.org", "me@x.org", "Report", "See attached.", new[] { attachment }, false));
            // Both trailing addresses get a RCPT TO. The last one never appears after DATA, so it
            // is delivered without being written into the message. Passing true makes the body
            // text/html.
            Assert.True(sql.sendEmail("127.0.0.1", "a@x.org", "me@x.org", "Copies", "<b>Hi</b>", null, true, "c@x.org", "d@x.org"));
            listener.Stop();

            Assert.Equal(2, received.Count);
            Assert.Contains("RCPT TO:<a@x.org>", received[0]);
            Assert.Contains("RCPT TO:<b@x.org>", received[0]);
            Assert.Contains("Subject: Report", received[0]);
            Assert.Contains("See attached.", received[0]);
            Assert.Contains("report.txt", received[0]);
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("attached text")), received[0]);
            Assert.Contains("RCPT TO:<c@x.org>", received[1]);
            Assert.Contains("RCPT TO:<d@x.org>", received[1]);
            Assert.DoesNotContain("d@x.org", received[1].Substring(received[1].IndexOf("DATA")));
            Assert.Contains("text/html", received[1]);

            // With the listener stopped there is no peer, so sendEmail returns false instead of
            // throwing, and empty extra addresses change nothing.
            Assert.False(sql.sendEmail("127.0.0.1", "a@x.org", "me@x.org", "Lost", "No server.", null, false));
            Assert.False(sql.sendEmail("127.0.0.1", "a@x.org", "me@x.org", "Lost", "No server.", null, false, "", ""));
        }

        [Fact]
        public void CheckHttpAccessTellsWhetherFolderAndAddressMeet()
        {
            string served = Path.Combine(StandIn.Folder, "web"), other = Path.Combine(StandIn.Folder, "elsewhere");
            Directory.CreateDirectory(served);
            Directory.CreateDirectory(other);
            // Binding port 0 lets the system pick a free port, which is read and released so the
            // HttpListener can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string address = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            HttpListener web = new HttpListener();
            web.Prefixes.Add(address);
            web.Start();
            new Thread(() =>
            {
                while (web.IsListening)
                {
                    HttpListenerContext context;
                    try { context = web.GetContext(); } catch (Exception) { return; }
                    // Only the last segment of the request path is looked up, and only inside the
                    // served folder, so only files written there return 200.
                    string file = Path.Combine(served, Path.GetFileName(context.Request.Url.AbsolutePath));
                    context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();

            SqlSelect sql = new SqlSelect();
            // An empty string means the folder and the address refer to the same place.
            Assert.Equal("", sql.checkHttpAccess(served, address));
            Assert.EndsWith("do not refer to the same location.", sql.checkHttpAccess(other, address));
            web.Stop();
            // Even after the failed check, the checked folder holds no files.
            Assert.Empty(Directory.GetFiles(other));
        }

        [Fact]
        public void CheckAccessReadsAndWritesAFolder()
        {
            SqlSelect sql = new SqlSelect();
            // An empty result means success, and the mode letter is accepted in either case.
            Assert.Equal("", sql.checkAccess(StandIn.Folder, "r"));
            Assert.Equal("", sql.checkAccess(StandIn.Folder, "W"));
            string missing = Path.Combine(StandIn.Folder, "missing");
            Assert.NotEqual("", sql.checkAccess(missing, "r"));
            Assert.NotEqual("", sql.checkAccess(missing, "w"));
        }

        [Fact]
        public void GetVersionReportsTheAssembly()
        {
            string location = typeof(SqlSelect).Assembly.Location;
            string version = new SqlSelect().GetVersion();
            // The size is the file length divided by 1024 with integer division.
            Assert.StartsWith("Version=4.51,File Location=" + location + ",File Size=" + new FileInfo(location).Length / 1024 + " KB,File Last Modified=", version);
            Assert.EndsWith(",User=" + Environment.UserName, version);
        }

        [Fact]
        public void ChkBrandRefusesABrandThatIsNotTheLicencesHash()
        {
            // A brand that does not match yields this fixed code rather than an exception.
            Assert.Equal("N3O6N9O7T9G50302D6", new SqlSelect().ChkBrand("not-the-hash", "Licensed Hospital"));
        }
    }
}
