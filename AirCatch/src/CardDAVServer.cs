/*
 * Serves the .vcf files of the data folder's CardDAV subfolder as one address book, to a single
 * user checked by Basic authentication. handleRequest first checks the Authorization header and
 * brings the path to a form ending in one slash. It then reads the body and dispatches on method
 * and path: PROPFIND on "/" or on BookPath, REPORT through ReportCards, GET of one card. Entry,
 * BookEntry and CardEntry build the multistatus fragments that MultiStatus wraps. Each card's ETag
 * comes from its last write time and length, and the collection ctag from the card count and the
 * newest write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace AirCatch
{
    // The address book that tablets read over CardDAV (RFC 6352): the .vcf files that MailServer
    // writes into the CardDAV folder. The principal and address book home is "/", the address book
    // is BookPath.
    public class CardDAVServer : HttpServer
    {
        private const string BookPath = "/addressbook/";
        private readonly string CardFolder;
        private readonly string Authorization;

        public CardDAVServer(int port, string DataFolder, string UserName, string Password) : base(port)
        {
            CardFolder = Path.Combine(DataFolder, SupportFunctions.CardDAVFolderName);
            // The header value is built once, as "Basic " plus Base64 of the UTF-8
            // "user:password". For example, user a with password b gives "Basic YTpi".
            Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password));
        }

        protected override void handleRequest(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                // This is an exact string comparison, so any other spelling of the scheme or extra
                // spaces gets 401 with a Basic challenge.
                if (request.Headers["Authorization"] != Authorization)
                {
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"AirCatch\"");
                    Respond(response, 401, "text/plain", "Unauthorized");
                    return;
                }

                // Every path is made to end in exactly one slash, so "/addressbook" and
                // "/addressbook/" both equal BookPath, and "/" stays "/".
                string path = request.Url.AbsolutePath.TrimEnd('/') + "/";
                bool depth1 = request.Headers["Depth"] == "1";
                // The card name is whatever follows BookPath, unescaped, with the added slash
                // removed. FileIn gives null for BookPath itself (an empty name), for an unescaped
                // "%2F" or backslash, and for a missing file, so a GET on any of these ends in
                // 404.
                string card = path.StartsWith(BookPath) ? FileIn(CardFolder, Uri.UnescapeDataString(path.Substring(BookPath.Length).TrimEnd('/'))) : null;
                string body;
                // The body is read for every method, though only REPORT uses it.
                using (var reader = new StreamReader(request.InputStream))
                    body = reader.ReadToEnd();

                switch (request.HttpMethod)
                {
                    case "OPTIONS":
                        response.AddHeader("DAV", "1, 3, addressbook");
                        response.AddHeader("Allow", "OPTIONS, GET, PROPFIND, REPORT");
                        Respond(response, 200, "text/plain", "");
                        break;
                    // Only Depth "1" adds the address book to the listing. An absent Depth, "0" or
                    // "infinity" lists just the root.
                    case "PROPFIND" when path == "/":
                        MultiStatus(response, Entry("/", "<d:resourcetype><d:collection/></d:resourcetype><d:current-user-principal><d:href>/</d:href></d:current-user-principal><card:addressbook-home-set><d:href>/</d:href></card:addressbook-home-set>") + (depth1 ? BookEntry() : ""));
                        break;
                    case "PROPFIND" when path == BookPath:
                        // With Depth 1, each card's etag and content type are listed, but not its
                        // text.
                        MultiStatus(response, BookEntry() + (depth1 ? string.Concat(Cards().Select(c => CardEntry(c, false))) : ""));
                        break;
                    case "REPORT" when path == BookPath:
                        // REPORT entries carry the full vCard text. A body that is empty or not
                        // XML makes XDocument.Parse throw, and the catch below logs it.
                        MultiStatus(response, string.Concat(ReportCards(body).Select(c => CardEntry(c, true))));
                        break;
                    case "GET" when card != null:
                        // This is the same value as the card's getetag in PROPFIND and REPORT, so
                        // a client can compare the two.
                        response.AddHeader("ETag", ETag(new FileInfo(card)));
                        Respond(response, 200, "text/vcard; charset=utf-8", File.ReadAllBytes(card));
                        break;
                    default:
                        Respond(response, 404, "text/plain", "Not Found");
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged. HttpServer.listen still closes the response with
                // whatever status and headers were set by then.
                SupportFunctions.ErrorLog("CardDAVServer:handleRequest : " + ex.Message);
            }
        }

        /// <summary>
        /// A missing folder gives no cards rather than an exception, so PROPFIND and REPORT then
        /// answer with empty listings.
        /// </summary>
        private IEnumerable<FileInfo> Cards()
        {
            return Directory.Exists(CardFolder) ? new DirectoryInfo(CardFolder).GetFiles("*.vcf") : new FileInfo[0];
        }

        // The cards that an addressbook-multiget names by href, or every card for addressbook-query.
        private IEnumerable<FileInfo> ReportCards(string body)
        {
            XDocument report = XDocument.Parse(body);
            // Any other root, such as addressbook-query, returns every card; its filters are not
            // applied.
            if (report.Root.Name.LocalName != "addressbook-multiget")
                return Cards();
            // Only DAV: href elements that are direct children of the root are used, and only the
            // last path segment of each. For example, "/addressbook/a%20b.vcf" looks up "a b.vcf".
            // Unknown names and hrefs ending in "/" are dropped, with no 404 entry.
            return report.Root.Elements(XName.Get("href", "DAV:"))
                .Select(href => FileIn(CardFolder, Uri.UnescapeDataString(href.Value.Trim().Split('/').Last())))
                .Where(file => file != null)
                .Select(file => new FileInfo(file));
        }

        private static string ETag(FileInfo card)
        {
            // Both numbers are written in hex. For example, a 300-byte file gives a quoted
            // "<ticks>-12c", so rewriting a card changes its ETag.
            return "\"" + card.LastWriteTimeUtc.Ticks.ToString("x") + "-" + card.Length.ToString("x") + "\"";
        }

        private string BookEntry()
        {
            FileInfo[] cards = Cards().ToArray();
            // An empty folder gives "0-0", because DefaultIfEmpty supplies 0 ticks. Two cards give
            // "2-" followed by the newer write time in hex.
            string ctag = cards.Length + "-" + cards.Select(c => c.LastWriteTimeUtc.Ticks).DefaultIfEmpty().Max().ToString("x");
            return Entry(BookPath, "<d:resourcetype><d:collection/><card:addressbook/></d:resourcetype><d:displayname>AirCatch</d:displayname><cs:getctag>" + ctag + "</cs:getctag>");
        }

        private static string CardEntry(FileInfo card, bool AddressData)
        {
            // The file name is escaped for the href (a space becomes %20). The ETag and the card
            // text pass through SecurityElement.Escape, so their quotes, "<" and "&" cannot break
            // the XML.
            return Entry(BookPath + Uri.EscapeDataString(card.Name), "<d:getetag>" + SecurityElement.Escape(ETag(card)) + "</d:getetag><d:getcontenttype>text/vcard</d:getcontenttype>"
                + (AddressData ? "<card:address-data>" + SecurityElement.Escape(File.ReadAllText(card.FullName)) + "</card:address-data>" : ""));
        }

        private static string Entry(string href, string props)
        {
            // Every property is reported with 200 OK, whatever the request asked for; the
            // requested property list is never read.
            return "<d:response><d:href>" + href + "</d:href><d:propstat><d:prop>" + props + "</d:prop><d:status>HTTP/1.1 200 OK</d:status></d:propstat></d:response>";
        }

        private static void MultiStatus(HttpListenerResponse response, string entries)
        {
            // This declares the d, card and cs prefixes that every fragment from Entry, BookEntry
            // and CardEntry relies on.
            Respond(response, 207, "application/xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"utf-8\"?><d:multistatus xmlns:d=\"DAV:\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\" xmlns:cs=\"http://calendarserver.org/ns/\">" + entries + "</d:multistatus>");
        }
    }
}
