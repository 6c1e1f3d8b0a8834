/*
 * Starts each web server on a free port and talks to it over real HTTP. Serve runs the blocking
 * listen loop on a background thread and waits until the port accepts connections. The finally
 * blocks call stop, so the port and thread are released even when an assertion fails. The file
 * server is checked for which files it hands out, and the CardDAV server for Basic authentication
 * and its PROPFIND, REPORT and GET answers.
 */
using System.IO;
using System.Threading;
using AirCatch;
using Xunit;

namespace Tests
{
    public class HttpServerTests
    {
        static int Serve(HttpServer server, int port)
        {
            // A background thread does not keep the test process alive if listen never returns.
            new Thread(server.listen) { IsBackground = true }.Start();
            Assert.True(TestHelpers.Listening(port));
            return port;
        }

        [Fact]
        public void MyHttpServerServesWebFilesOnly()
        {
            string dir = TestHelpers.TempDir();
            File.WriteAllText(Path.Combine(dir, "Configuration.gif"), "GIF89a-picture");
            File.WriteAllText(Path.Combine(dir, "Settings.xml"), "<Settings />");
            int port = TestHelpers.FreePort();
            var server = new MyHttpServer(port, dir);
            Serve(server, port);
            try
            {
                var gif = TestHelpers.Http(port, "GET", "/Configuration.gif");
                Assert.Equal(200, gif.Item1);
                Assert.Equal("GIF89a-picture", gif.Item2);
                // Settings.xml sits in the same folder yet is answered with 404 like a missing
                // file, so only the picture is served.
                Assert.Equal(404, TestHelpers.Http(port, "GET", "/Settings.xml").Item1);
                Assert.Equal(404, TestHelpers.Http(port, "GET", "/Missing.gif").Item1);
            }
            finally
            {
                server.stop();
            }
        }

        [Fact]
        public void CardDAVServerServesTheCards()
        {
            string data = TestHelpers.TempDir();
            string cards = Path.Combine(data, "CardDAV");
            Directory.CreateDirectory(cards);
            File.WriteAllText(Path.Combine(cards, "Sales Team.vcf"), "BEGIN:VCARD\r\nFN:Sales Team\r\nEND:VCARD\r\n");
            File.WriteAllText(Path.Combine(cards, "Scans.vcf"), "BEGIN:VCARD\r\nFN:Scans\r\nEND:VCARD\r\n");
            int port = TestHelpers.FreePort();
            var server = new CardDAVServer(port, data, "tablet", "secret");
            Serve(server, port);
            try
            {
                // Both a request without credentials and one with a wrong password get 401 instead
                // of a listing.
                Assert.Equal(401, TestHelpers.Http(port, "PROPFIND", "/addressbook/", depth: "1").Item1);
                Assert.Equal(401, TestHelpers.Http(port, "PROPFIND", "/addressbook/", "tablet:wrong", depth: "1").Item1);

                // Depth 1 asks for the collection's members. The 207 multistatus lists each card
                // with an etag, and the space in its name is percent-encoded in the href.
                var list = TestHelpers.Http(port, "PROPFIND", "/addressbook/", "tablet:secret", "<d:propfind xmlns:d=\"DAV:\"><d:allprop/></d:propfind>", "1");
                Assert.Equal(207, list.Item1);
                Assert.Contains("<d:href>/addressbook/Sales%20Team.vcf</d:href><d:propstat><d:prop><d:getetag>", list.Item2);
                Assert.Contains("<d:href>/addressbook/Scans.vcf</d:href><d:propstat><d:prop><d:getetag>", list.Item2);

                // An addressbook-multiget that names one href returns that card's full text in
                // address-data and nothing about the other card.
                var multiget = TestHelpers.Http(port, "REPORT", "/addressbook/", "tablet:secret",
                    "<c:addressbook-multiget xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:carddav\"><d:prop><d:getetag/><c:address-data/></d:prop>" +
                    "<d:href>/addressbook/Scans.vcf</d:href></c:addressbook-multiget>");
                Assert.Equal(207, multiget.Item1);
                Assert.Contains("<card:address-data>BEGIN:VCARD\r\nFN:Scans\r\nEND:VCARD\r\n</card:address-data>", multiget.Item2);
                Assert.DoesNotContain("Sales Team", multiget.Item2);

                // The percent-encoded path is decoded back to the file name with its space.
                var get = TestHelpers.Http(port, "GET", "/addressbook/Sales%20Team.vcf", "tablet:secret");
                Assert.Equal(200, get.Item1);
                Assert.Equal("BEGIN:VCARD\r\nFN:Sales Team\r\nEND:VCARD\r\n", get.Item2);
            }
            finally
            {
                server.stop();
            }
        }
    }
}
