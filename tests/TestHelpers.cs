/*
 * Small helpers shared by the tests: unique temp folders, free loopback ports, polling waits and a
 * raw HTTP call. Listening is built on Eventually and Connects, and the servers bind a port that
 * FreePort found.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    static class TestHelpers
    {
        public static string TempDir()
        {
            // Each call makes a new folder under AirCatchTests, so tests never share files; the
            // folders are left behind.
            string dir = Path.Combine(Path.GetTempPath(), "AirCatchTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // server under test can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Waits up to the given seconds for what a file watcher or timer brings about.
        public static bool Eventually(Func<bool> condition, int seconds = 10)
        {
            // Polls every 100 ms, so 10 seconds means at most 100 sleeps. A last check follows, so
            // the answer is the condition's latest state, and the wait ends as soon as the
            // condition holds.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        public static bool Connects(int port)
        {
            try
            {
                // Any SocketException, such as a refused connection, counts as not listening.
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static bool Listening(int port)
        {
            return Eventually(() => Connects(port));
        }

        // The status and body of an HTTP request to this machine.
        public static Tuple<int, string> Http(int port, string method, string path, string auth = null, string body = null, string depth = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
            request.Method = method;
            // auth is user:password, sent Base64-encoded as Basic credentials.
            if (auth != null)
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(auth));
            if (depth != null)
                request.Headers["Depth"] = depth;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/xml";
                request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // Error statuses such as 401 or 404 arrive as a WebException, and its response is
                // used so the caller still sees the code. A failure with no response still throws.
                response = (HttpWebResponse)ex.Response;
            }
            // Code page 28591 (ISO-8859-1) maps each byte to one character, so a binary body keeps
            // its byte count as its string length.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding(28591)))
                return Tuple.Create((int)response.StatusCode, reader.ReadToEnd());
        }
    }
}
