/*
 * Runs a real mail server over a temporary folder tree and sends it mail through SmtpClient on
 * loopback. The constructor writes Settings.xml and builds the folders, then reads them back
 * through SupportFunctions. It hands those values to the server before calling Start, and Dispose
 * stops the server. xUnit makes a new instance for each test, so every test has its own folder
 * tree, port and server. The tests then check the files, log lines and vCards the server leaves
 * behind.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Mail;
using AirCatch;
using Xunit;

namespace Tests
{
    public class MailServerTests : IDisposable
    {
        /// <summary>
        /// These are the bytes each test attachment carries, compared byte for byte with the stored
        /// file.
        /// </summary>
        static readonly byte[] Pdf = { 0x25, 0x50, 0x44, 0x46, 0x2D, 0x31, 0x2E, 0x34, 0x0A };
        readonly string baseDir = TestHelpers.TempDir();
        readonly SupportFunctions support;
        readonly MailServer mailServer = new MailServer();

        public MailServerTests()
        {
            // Sales Team admits only alice and bob. Scans names no Permission and files into an
            // Inbox subfolder. The code 0000 is the one the last test expects to be refused.
            File.WriteAllText(Path.Combine(baseDir, "Settings.xml"),
                "<Settings><MailPort>" + TestHelpers.FreePort() + "</MailPort><EnableCardDAV>true</EnableCardDAV>" +
                "<DataFolder>Data</DataFolder><AuthenticationCode>0000</AuthenticationCode><UserFolders>" +
                "<Folder Name=\"Sales Team\" Permission=\"alice;bob\" />" +
                "<Folder Name=\"Scans\" UseSubFolder=\"true\" SubFolderName=\"Inbox\" /></UserFolders></Settings>");
            // Archive and 2026 give Sales Team a second and a third level, which the vCard test
            // counts on.
            Directory.CreateDirectory(Path.Combine(baseDir, "Sales Team", "Archive", "2026"));
            Directory.CreateDirectory(Path.Combine(baseDir, "Scans"));

            // As ServiceMain sets the mail server up.
            support = new SupportFunctions(baseDir);
            mailServer.SupportFunctions = support;
            mailServer.Port = support.MailPort;
            mailServer.IncomingMailFolder = support.IncomingMailFolder;
            Directory.CreateDirectory(mailServer.IncomingMailFolder);
            // The server gets its own bag, filled from the settings' folder list.
            mailServer.UserFolders = new ConcurrentBag<Folder>(support.UserFolders);
            mailServer.EnableCardDAV = true;
            mailServer.CardDAVFolder = support.CardDAVFolder;
            Directory.CreateDirectory(mailServer.CardDAVFolder);
            mailServer.Start();
        }

        public void Dispose()
        {
            mailServer.Stop();
        }

        void Send(string from, string to, string subject, params Attachment[] attachments)
        {
            // Disposing the message also disposes its attachments and their memory streams.
            using (var message = new MailMessage(from, to, subject, "Sent from a tablet"))
            using (var client = new SmtpClient("127.0.0.1", support.MailPort))
            {
                foreach (var attachment in attachments)
                    message.Attachments.Add(attachment);
                client.Send(message);
            }
        }

        static Attachment PdfAttachment(string name) => new Attachment(new MemoryStream(Pdf), name, "application/octet-stream");

        /// <summary>
        /// The names are sorted so the comparisons do not depend on the order the file system lists
        /// them in. The params parts are joined below baseDir.
        /// </summary>
        string[] FilesIn(params string[] folder) => Directory.GetFiles(Path.Combine(baseDir, Path.Combine(folder))).Select(Path.GetFileName).OrderBy(f => f).ToArray();

        [Fact]
        public void FilesAttachmentsFromPermittedSenders()
        {
            // Both attachments take the subject as their name and the .pdf extension of their
            // attachment names; the second gets a _1 suffix.
            Send("alice@tablet.local", "SalesTeam@mail.local", "Quote", PdfAttachment("a.pdf"), PdfAttachment("b.pdf"));

            Assert.Equal(new[] { "Quote.pdf", "Quote_1.pdf" }, FilesIn("Sales Team"));
            Assert.Equal(Pdf, File.ReadAllBytes(Path.Combine(baseDir, "Sales Team", "Quote_1.pdf")));
            // The raw message is kept as the only file in the incoming folder. Its file name
            // without extension is the id that ties the MailLog.txt lines to it: one line with the
            // sender and subject, and one File line per filed attachment.
            string raw = Assert.Single(Directory.GetFiles(support.IncomingMailFolder));
            string id = Path.GetFileNameWithoutExtension(raw);
            string[] log = File.ReadAllLines(Path.Combine(baseDir, "Data", "MailLog.txt"));
            Assert.Contains(log, l => l.Contains(id) && l.Contains("alice@tablet.local") && l.Contains("Quote"));
            Assert.Equal(2, log.Count(l => l.Contains(id + " File: ")));

            // A sender whose name is only part of a permitted one is refused.
            Send("ali@tablet.local", "SalesTeam@mail.local", "Other", PdfAttachment("c.pdf"));
            Assert.Equal(new[] { "Quote.pdf", "Quote_1.pdf" }, FilesIn("Sales Team"));
        }

        [Fact]
        public void FilesBodiesUntypedAttachmentsAndSubFolders()
        {
            // A mail without attachments is filed as its body, in a text file named after the
            // subject.
            Send("bob@tablet.local", "SalesTeam@mail.local", "Note");
            Assert.Equal(new[] { "Note.txt" }, FilesIn("Sales Team"));
            Assert.Contains("Sent from a tablet", File.ReadAllText(Path.Combine(baseDir, "Sales Team", "Note.txt")));

            // Scans sets no Permission, so any sender is accepted. Its attachment, named document
            // with a generic content type, is still stored as Scan.pdf inside the Inbox subfolder,
            // which the server creates.
            Send("anyone@tablet.local", "Scans@mail.local", "Scan", PdfAttachment("document"));
            Assert.Equal(new[] { "Scan.pdf" }, FilesIn("Scans", "Inbox"));
        }

        [Fact]
        public void KeepsAVCardForEachFolder()
        {
            string cards = support.CardDAVFolder;
            // Every folder down to the third level gets a card named after it. The address is the
            // folder name without spaces at mail.local, as SalesTeam shows.
            Assert.Equal(new[] { "2026.vcf", "Archive.vcf", "Sales Team.vcf", "Scans.vcf" },
                Directory.GetFiles(cards).Select(Path.GetFileName).OrderBy(f => f).ToArray());
            Assert.Contains("EMAIL;PREF;INTERNET:SalesTeam@mail.local", File.ReadAllText(Path.Combine(cards, "Sales Team.vcf")));

            string added = Path.Combine(baseDir, "Sales Team", "Archive", "2027");
            Directory.CreateDirectory(added);
            // A folder made while the server runs is picked up, so the test polls until its card
            // appears.
            Assert.True(TestHelpers.Eventually(() => File.Exists(Path.Combine(cards, "2027.vcf"))));
            // A folder below the third level gets none, as after a restart.
            Directory.CreateDirectory(Path.Combine(added, "Q1"));
            // Waiting for New.vcf gives the watcher time to have seen Q1 as well before Q1's card
            // is checked as absent.
            Directory.CreateDirectory(Path.Combine(baseDir, "Sales Team", "New"));
            Assert.True(TestHelpers.Eventually(() => File.Exists(Path.Combine(cards, "New.vcf"))));
            Assert.False(File.Exists(Path.Combine(cards, "Q1.vcf")));

            // Deleting the folder also removes its card.
            Directory.Delete(added, true);
            Assert.True(TestHelpers.Eventually(() => !File.Exists(Path.Combine(cards, "2027.vcf"))));

            // Mail to a subfolder of a renamed folder goes to its new place.
            Directory.Move(Path.Combine(baseDir, "Sales Team", "Archive"), Path.Combine(baseDir, "Sales Team", "Old"));
            // After the rename, a card appears under the new name.
            Assert.True(TestHelpers.Eventually(() => File.Exists(Path.Combine(cards, "Old.vcf"))));
            Send("alice@tablet.local", "2026@mail.local", "Moved", PdfAttachment("m.pdf"));
            // 2026 keeps its address and is found under Old, and no Archive folder is recreated to
            // hold the mail.
            Assert.Equal(new[] { "Moved.pdf" }, FilesIn("Sales Team", "Old", "2026"));
            Assert.False(Directory.Exists(Path.Combine(baseDir, "Sales Team", "Archive")));
        }

        [Fact]
        public void SupportFunctionsReadTheSettingsAndRefuseAMalformedCode()
        {
            // A relative DataFolder is resolved against the base folder, and IncomingMail lies
            // inside it.
            Assert.Equal(Path.Combine(baseDir, "Data"), support.DataFolder);
            Assert.Equal(Path.Combine(baseDir, "Data", "IncomingMail"), support.IncomingMailFolder);
            Assert.True(support.EnableCardDAV);
            // Settings that are left out fall back to defaults: HTTP off and POP3 on port 110.
            Assert.False(support.EnableHttp);
            Assert.Equal(110, support.POP3Port);
            // Folder names come back as full paths, and Scans, given no Permission, gets *.
            Folder sales = support.UserFolders.Single(f => f.Name == Path.Combine(baseDir, "Sales Team"));
            Assert.Equal("alice;bob", sales.Permission);
            Folder scans = support.UserFolders.Single(f => f.Name == Path.Combine(baseDir, "Scans"));
            Assert.Equal("*", scans.Permission);
            Assert.True(scans.UseSubFolder);
            Assert.Equal("Inbox", scans.SubFolderName);

            string message;
            // The four-character code 0000 from Settings.xml is refused with 4 in the message, the
            // same number ValidateCode returns for a code that short.
            Assert.False(support.CheckAuthentication(out message, false));
            Assert.Equal("Invalid Authentication Code (4)", message);
        }
    }
}
