/*
 * Base class for the program's HTTP servers. listen adds a wildcard prefix for the port and starts
 * the listener. It then handles requests one at a time on the calling thread: each goes to the
 * subclass's handleRequest, and its response is closed. stop clears is_active and stops the
 * listener, which makes the blocked GetContext throw; listen then returns without logging. FileIn
 * and Respond are shared helpers for the subclasses.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace AirCatch
{
    // Serves the requests on its port, one at a time, until stop(); each is handed to the subclass.
    public abstract class HttpServer
    {
        protected int port;
        private readonly HttpListener listener = new HttpListener();
        private bool is_active = true;

        public HttpServer(int port)
        {
            this.port = port;
        }

        public void listen()
        {
            try
            {
                // The "*" host takes requests for any host name on the port. If HttpListener can't
                // register it, Start throws and the catch below logs it.
                listener.Prefixes.Add("http://*:" + port + "/");
                listener.Start();
                while (is_active)
                {
                    HttpListenerContext context = listener.GetContext();
                    try
                    {
                        handleRequest(context);
                    }
                    catch (Exception ex)
                    {
                        SupportFunctions.ErrorLog("HttpServer:handleRequest : " + ex.Message);
                    }
                    // The response is closed even when handleRequest threw, so the client is not
                    // left waiting.
                    context.Response.Close();
                }
            }
            catch (Exception ex)
            {
                // Once stop has run, the exception it caused is expected and is not logged.
                if (is_active)
                    SupportFunctions.ErrorLog("HttpServer:listen : " + ex.Message);
            }
        }

        public void stop()
        {
            try
            {
                is_active = false;
                listener.Stop();
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("HttpServer:stop : " + ex.Message);
            }
        }

        protected abstract void handleRequest(HttpListenerContext context);

        // The path of a file that lies directly in Folder, or null.
        protected static string FileIn(string Folder, string FileName)
        {
            // Empty names and names holding any separator are refused, so only files directly in
            // Folder are served; for example, "..\x" is rejected. ".." alone names a directory,
            // which File.Exists reports as false.
            if (FileName == "" || FileName.IndexOfAny(new[] { '/', '\\' }) >= 0 || !File.Exists(Path.Combine(Folder, FileName)))
                return null;
            return Path.Combine(Folder, FileName);
        }

        protected static void Respond(HttpListenerResponse response, int StatusCode, string ContentType, string Body)
        {
            Respond(response, StatusCode, ContentType, Encoding.UTF8.GetBytes(Body));
        }

        protected static void Respond(HttpListenerResponse response, int StatusCode, string ContentType, byte[] Body)
        {
            response.StatusCode = StatusCode;
            response.ContentType = ContentType;
            // The length is set before the body is written, so the listener sends a Content-Length
            // header rather than chunking.
            response.ContentLength64 = Body.Length;
            response.OutputStream.Write(Body, 0, Body.Length);
        }
    }
}
