// Stand-in for the POP3 server of the commercial Clever Internet Suite, which no registry serves:
// it logs in the accounts it holds and refuses others. Nothing hands it messages, so its maildrop
// is empty.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace CleverComponents.InetSuite
{
    public class MailUserAccountItem
    {
        public string UserName;
        public string Password;

        public MailUserAccountItem(string UserName, string Password)
        {
            this.UserName = UserName;
            this.Password = Password;
        }
    }

    public class Pop3Server : TcpLineServer
    {
        public string ServerName = "";
        public List<MailUserAccountItem> UserAccounts = new List<MailUserAccountItem>();

        protected override void Session(TcpClient client, TextReader reader, TextWriter writer)
        {
            string user = null;
            bool loggedIn = false;
            string line;
            writer.WriteLine("+OK " + ServerName + " ready");
            while ((line = reader.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, 2);
                string command = words[0].ToUpperInvariant();
                string argument = words.Length > 1 ? words[1].Trim() : "";
                if (!loggedIn && command != "USER" && command != "PASS" && command != "QUIT")
                {
                    writer.WriteLine("-ERR not logged in");
                    continue;
                }
                switch (command)
                {
                    case "USER":
                        user = argument;
                        writer.WriteLine("+OK");
                        break;
                    case "PASS":
                        loggedIn = UserAccounts.Any(a => a.UserName == user && a.Password == argument);
                        writer.WriteLine(loggedIn ? "+OK maildrop ready" : "-ERR invalid user name or password");
                        break;
                    case "STAT":
                        // This always reports an empty maildrop, whereas the Clever Internet Suite
                        // server reports the account's messages.
                        writer.WriteLine("+OK 0 0");
                        break;
                    case "LIST":
                    case "UIDL":
                        writer.WriteLine(argument == "" ? "+OK 0 messages\r\n." : "-ERR no such message");
                        break;
                    case "NOOP":
                    case "RSET":
                        writer.WriteLine("+OK");
                        break;
                    case "QUIT":
                        writer.WriteLine("+OK bye");
                        return;
                    // RETR, DELE and TOP, which an RFC 1939 server supports, all end up here as
                    // unknown commands.
                    default:
                        writer.WriteLine("-ERR unknown command");
                        break;
                }
            }
        }
    }
}
