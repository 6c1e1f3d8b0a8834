/*
 * Starts the whole service and checks that its SMTP, POP3, HTTP and CardDAV ports all answer. It
 * exercises each server once, then checks that all four ports are closed after stop. Settings.xml
 * and Configuration.gif are written into the application base folder, where the service looks for
 * them, while the data folder is a fresh temporary one.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Net.Sockets;
using AirCatchService;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        class TestService : ServiceMain
        {
            /// <summary>
            /// These wrappers around OnStart and OnStop let the test start and stop the service in
            /// process.
            /// </summary>
            public void Start() => OnStart(new string[0]);
            public void Halt() => OnStop();
        }

        /// <summary>
        /// Logs in and returns the server's answer to PASS. The greeting and the USER reply are
        /// read and dropped so that commands and replies stay in step.
        /// </summary>
        static string Pop3(int port, string user, string password)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var reader = new StreamReader(client.GetStream());
                // POP3 lines end in CR LF, and AutoFlush sends each command at once so the next
                // ReadLine does not wait on unsent data.
                var writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
                reader.ReadLine();
                writer.WriteLine("USER " + user);
                reader.ReadLine();
                writer.WriteLine("PASS " + password);
                return reader.ReadLine();
            }
        }

        [Fact]
        public void RunsEveryServerFromStartToStop()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string data = TestHelpers.TempDir();
            string inbox = Path.Combine(data, "Inbox");
            Directory.CreateDirectory(inbox);
            int smtp = TestHelpers.FreePort(), pop3 = TestHelpers.FreePort(), http = TestHelpers.FreePort(), cardDAV = TestHelpers.FreePort();
            File.WriteAllText(Path.Combine(baseDir, "Settings.xml"),
                "<Settings><MailPort>" + smtp + "</MailPort><POP3Port>" + pop3 + "</POP3Port><POP3UserName>tablet</POP3UserName><POP3Password>secret</POP3Password>" +
                "<EnableHttp>true</EnableHttp><HTTPPort>" + http + "</HTTPPort><EnableCardDAV>true</EnableCardDAV><CardDAVPort>" + cardDAV + "</CardDAVPort>" +
                "<CardDAVUserName>tablet</CardDAVUserName><CardDAVPassword>secret</CardDAVPassword><DataFolder>" + data + "</DataFolder><KeepMails>2</KeepMails>" +
                "<UserFolders><Folder Name=\"" + inbox + "\" /></UserFolders></Settings>");

            string incoming = Path.Combine(data, "IncomingMail");
            Directory.CreateDirectory(incoming);
            // With KeepMails 2, old.msg, dated three days back, is due for cleanup and new.msg is
            // not.
            File.WriteAllText(Path.Combine(incoming, "old.msg"), "old");
            File.SetLastWriteTime(Path.Combine(incoming, "old.msg"), DateTime.Now.AddDays(-3));
            File.WriteAllText(Path.Combine(incoming, "new.msg"), "new");

            // An update ships a new Configuration.gif.dnc over the one already in place.
            byte[] gif = File.ReadAllBytes(Path.Combine(baseDir, "Configuration.gif.dnc"));
            // The served picture must end up with the .dnc file's length, which shows that start
            // copied the shipped file over this stale one.
            File.WriteAllText(Path.Combine(baseDir, "Configuration.gif"), "old picture");

            var service = new TestService();
            service.Start();
            try
            {
                // Every server must accept connections before the mail is sent.
                foreach (int port in new[] { smtp, pop3, http, cardDAV })
                    Assert.True(TestHelpers.Listening(port));

                using (var message = new MailMessage("alice@tablet.local", "Inbox@mail.local", "Scan", "body"))
                using (var client = new SmtpClient("127.0.0.1", smtp))
                {
                    message.Attachments.Add(new Attachment(new MemoryStream(gif), "scan.gif"));
                    client.Send(message);
                }
                // The attachment is filed under the subject with its .gif extension, and it is
                // already there once Send returns.
                Assert.True(File.Exists(Path.Combine(inbox, "Scan.gif")));

                Assert.StartsWith("+OK", Pop3(pop3, "tablet", "secret"));
                // A wrong password gets -ERR.
                Assert.StartsWith("-ERR", Pop3(pop3, "tablet", "wrong"));

                var picture = TestHelpers.Http(http, "GET", "/Configuration.gif");
                Assert.Equal(200, picture.Item1);
                // The lengths match because the helper reads a body as one character per byte.
                Assert.Equal(gif.Length, picture.Item2.Length);

                var card = TestHelpers.Http(cardDAV, "GET", "/addressbook/Inbox.vcf", "tablet:secret");
                Assert.Equal(200, card.Item1);
                Assert.Contains("FN:Inbox", card.Item2);

                // The first cleanup runs 10 s after start.
                Assert.True(TestHelpers.Eventually(() => !File.Exists(Path.Combine(incoming, "old.msg")), 20));
                // The recent file survives the same cleanup.
                Assert.True(File.Exists(Path.Combine(incoming, "new.msg")));
            }
            finally
            {
                service.Halt();
            }

            // After OnStop every port refuses connections, so all four servers released them.
            foreach (int port in new[] { smtp, pop3, http, cardDAV })
                Assert.False(TestHelpers.Connects(port));
        }
    }
}
