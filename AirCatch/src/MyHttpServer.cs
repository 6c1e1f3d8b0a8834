/*
 * Answers GET requests for files that lie directly in BaseDirectory and whose extension is listed
 * in ContentTypes. Every other request gets 404.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace AirCatch
{
    // Serves the web files that lie directly in the program's base directory.
    public class MyHttpServer : HttpServer
    {
        /// <summary>
        /// Lookups ignore case, so "PAGE.HTM" is served as text/html.
        /// </summary>
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            { ".htm", "text/html" },
            { ".html", "text/html" },
            { ".gif", "image/gif" },
            { ".jpg", "image/jpeg" },
            { ".png", "image/png" }
        };
        private readonly string BaseDirectory;

        public MyHttpServer(int port, string BaseDirectory) : base(port)
        {
            this.BaseDirectory = BaseDirectory;
        }

        protected override void handleRequest(HttpListenerContext context)
        {
            try
            {
                // The path loses its leading slash and is unescaped. A request for "/" becomes "",
                // which FileIn refuses, so there is no default page.
                string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring(1));
                string file = FileIn(BaseDirectory, name);
                string type;
                // The type comes from the requested name's extension. For example, "index.html"
                // gives ".html" and so text/html, while an existing ".css" file still gets 404.
                if (context.Request.HttpMethod == "GET" && file != null && ContentTypes.TryGetValue(Path.GetExtension(name), out type))
                    Respond(context.Response, 200, type, File.ReadAllBytes(file));
                else
                    Respond(context.Response, 404, "text/plain", "Not Found");
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MyHttpServer:handleRequest : " + ex.Message);
            }
        }
    }
}
