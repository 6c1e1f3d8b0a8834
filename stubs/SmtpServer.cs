// Stand-in for the SMTP server and mail message of the commercial Clever Internet Suite, which no
// registry serves: the members that AirCatch calls, with the MIME parsing handed on to MimeKit.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;

namespace CleverComponents.InetSuite
{
    public delegate void SmtpMessageReceivedEventHandler(object sender, SmtpMessageReceivedEventArgs e);

    public class SmtpMessageReceivedEventArgs : EventArgs
    {
        public MessageSource Message;
        public string MailFrom;
        public SmtpConnection Connection;
    }

    public class SmtpConnection
    {
        public IPAddress PeerIP;
    }

    // The raw message as the client sent it, dot-unstuffed.
    public class MessageSource
    {
        public byte[] Data;

        public void SaveToStream(Stream stream)
        {
            stream.Write(Data, 0, Data.Length);
        }
    }

    public class MailAddressList
    {
        public string EmailAddresses = "";
    }

    public class MailMessage
    {
        public string Subject = "";
        public MailAddressList ToList = new MailAddressList();

        /// <summary>
        /// Only Subject and ToList are filled here. The Clever Internet Suite MailMessage also
        /// parses the sender, copies, bodies and attachments.
        /// </summary>
        public void LoadMessage(MessageSource source)
        {
            MimeMessage message = MimeMessage.Load(new MemoryStream(source.Data));
            Subject = message.Subject ?? "";
            ToList.EmailAddresses = string.Join(", ", message.To.Mailboxes.Select(m => m.Address));
        }
    }

    public class SmtpServer : TcpLineServer
    {
        // No AUTH is offered by the stand-in.
        public bool UseAuth;
        public event SmtpMessageReceivedEventHandler MessageReceived;

        protected override void Session(TcpClient client, TextReader reader, TextWriter writer)
        {
            string from = null;
            int recipients = 0;
            string line;
            writer.WriteLine("220 SMTP service ready");
            while ((line = reader.ReadLine()) != null)
            {
                switch ((line.Length > 4 ? line.Substring(0, 4) : line).ToUpperInvariant())
                {
                    case "HELO":
                    case "EHLO":
                        writer.WriteLine("250 Hello");
                        break;
                    case "MAIL":
                        from = Address(line);
                        recipients = 0;
                        writer.WriteLine("250 OK");
                        break;
                    case "RCPT":
                        if (from == null)
                        {
                            writer.WriteLine("503 MAIL first");
                            break;
                        }
                        recipients++;
                        writer.WriteLine("250 OK");
                        break;
                    case "DATA":
                        if (recipients == 0)
                        {
                            writer.WriteLine("503 RCPT first");
                            break;
                        }
                        writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        var data = new StringBuilder();
                        while ((line = reader.ReadLine()) != ".")
                        {
                            if (line == null)
                                return;
                            data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                        }
                        MessageReceived?.Invoke(this, new SmtpMessageReceivedEventArgs
                        {
                            Message = new MessageSource { Data = Latin1.GetBytes(data.ToString()) },
                            MailFrom = from,
                            Connection = new SmtpConnection { PeerIP = ((IPEndPoint)client.Client.RemoteEndPoint).Address }
                        });
                        from = null;
                        recipients = 0;
                        writer.WriteLine("250 OK");
                        break;
                    case "RSET":
                        from = null;
                        recipients = 0;
                        writer.WriteLine("250 OK");
                        break;
                    case "NOOP":
                        writer.WriteLine("250 OK");
                        break;
                    case "QUIT":
                        writer.WriteLine("221 Bye");
                        return;
                    default:
                        writer.WriteLine("500 Command not recognised");
                        break;
                }
            }
        }

        // The address between < and > of "MAIL FROM:<address> ...", or what follows the colon.
        private static string Address(string line)
        {
            int start = line.IndexOf('<'), end = line.IndexOf('>');
            return start >= 0 && end > start ? line.Substring(start + 1, end - start - 1) : line.Substring(line.IndexOf(':') + 1).Trim();
        }
    }
}
