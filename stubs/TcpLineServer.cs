// Stand-in for the listener under the commercial Clever Internet Suite servers, which no registry
// serves: a TCP server that runs each connection's line-based session on a thread of its own.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CleverComponents.InetSuite
{
    public abstract class TcpLineServer
    {
        public int Port;
        private TcpListener listener;
        // Latin-1 keeps each byte of a message as one character.
        protected static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public bool Active => listener != null;

        public void Start()
        {
            listener = new TcpListener(IPAddress.Any, Port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start(listener);
        }

        public void Stop()
        {
            listener?.Stop();
            listener = null;
        }

        private void Accept(object state)
        {
            try
            {
                while (true)
                {
                    TcpClient client = ((TcpListener)state).AcceptTcpClient();
                    new Thread(Serve) { IsBackground = true }.Start(client);
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(object state)
        {
            using (var client = (TcpClient)state)
            {
                try
                {
                    var reader = new StreamReader(client.GetStream(), Latin1);
                    var writer = new StreamWriter(client.GetStream(), Latin1) { NewLine = "\r\n", AutoFlush = true };
                    Session(client, reader, writer);
                }
                catch (Exception)
                {
                    // The peer went away.
                }
            }
        }

        protected abstract void Session(TcpClient client, TextReader reader, TextWriter writer);
    }
}
