using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    static class TestHelpers
    {
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "AirCatchTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Waits up to ten seconds for what a file watcher or timer brings about.
        public static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }
    }
}
