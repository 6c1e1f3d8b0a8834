/*
 * Holds the program's settings, the licence check and the logs. The constructor first sets
 * DataFolder to "Data" under the base directory, then ReadSettings overwrites each field that
 * Settings.xml supplies. CheckAuthentication checks the configured code against this machine's
 * domain and machine name, or the trial when no code is set. ErrorLog writes next to the program;
 * LogEmail and LogFile write to MailLog.txt in DataFolder. All three go through WriteLog under one
 * shared lock.
 */
using CodeValidator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.XPath;

namespace AirCatch
{
    public class SupportFunctions
    {
        private static readonly object LogLock = new object();
        private const string TrialRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\AirCatch";
        private const int TrialDays = 30;
        /// <summary>
        /// CardDAVServer uses this too, so both name the same subfolder.
        /// </summary>
        internal const string CardDAVFolderName = "CardDAV";

        private readonly string BaseDirectory;
        public int MailPort = 25;
        public int POP3Port = 110;
        public string POP3UserName = "";
        public string POP3Password = "";
        public bool EnableHttp;
        public int HTTPPort = 80;
        public bool EnableCardDAV;
        public int CardDAVPort = 8008;
        public string CardDAVUserName = "";
        public string CardDAVPassword = "";
        public string DataFolder;
        public int KeepMails = 30;
        private string AuthenticationCode = "";
        public List<Folder> UserFolders = new List<Folder>();

        /// <summary>
        /// These are computed on each use, so they follow DataFolder after ReadSettings changes it.
        /// </summary>
        public string IncomingMailFolder => Path.Combine(DataFolder, "IncomingMail");
        public string CardDAVFolder => Path.Combine(DataFolder, CardDAVFolderName);

        public SupportFunctions(string BaseDirectory)
        {
            this.BaseDirectory = BaseDirectory;
            // The default is set before ReadSettings so that Setting can return it for a missing
            // element.
            DataFolder = FullPath("Data");
            ReadSettings();
        }

        // Reads Settings.xml in the base directory; a setting that is missing keeps its default.
        private void ReadSettings()
        {
            try
            {
                // A missing file or bad XML throws here, and the catch leaves every default in
                // place.
                XPathNavigator nav = new XPathDocument(Path.Combine(BaseDirectory, "Settings.xml")).CreateNavigator();
                // A value that won't parse, such as "abc" for MailPort, throws and stops the
                // reading. Settings read before it keep their new values, later ones keep their
                // defaults, and no user folders are added.
                MailPort = int.Parse(Setting(nav, "MailPort", MailPort));
                POP3Port = int.Parse(Setting(nav, "POP3Port", POP3Port));
                POP3UserName = Setting(nav, "POP3UserName", POP3UserName);
                POP3Password = Setting(nav, "POP3Password", POP3Password);
                EnableHttp = bool.Parse(Setting(nav, "EnableHttp", EnableHttp));
                HTTPPort = int.Parse(Setting(nav, "HTTPPort", HTTPPort));
                EnableCardDAV = bool.Parse(Setting(nav, "EnableCardDAV", EnableCardDAV));
                CardDAVPort = int.Parse(Setting(nav, "CardDAVPort", CardDAVPort));
                CardDAVUserName = Setting(nav, "CardDAVUserName", CardDAVUserName);
                CardDAVPassword = Setting(nav, "CardDAVPassword", CardDAVPassword);
                // A relative DataFolder is taken from the base directory; an absolute one is kept
                // as it is.
                DataFolder = FullPath(Setting(nav, "DataFolder", DataFolder));
                KeepMails = int.Parse(Setting(nav, "KeepMails", KeepMails));
                AuthenticationCode = Setting(nav, "AuthenticationCode", AuthenticationCode);

                // Each Folder element becomes one user folder. A missing Permission means "*", and
                // UseSubFolder is true only for "true" in any case.
                foreach (XPathNavigator node in nav.Select("/Settings/UserFolders/Folder"))
                {
                    UserFolders.Add(new Folder
                    {
                        Name = FullPath(node.GetAttribute("Name", "")),
                        Permission = node.GetAttribute("Permission", "") == "" ? "*" : node.GetAttribute("Permission", ""),
                        UseSubFolder = node.GetAttribute("UseSubFolder", "").Equals("true", StringComparison.InvariantCultureIgnoreCase),
                        SubFolderName = node.GetAttribute("SubFolderName", "")
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorLog("SupportFunctions:ReadSettings : " + ex.Message);
            }
        }

        private static string Setting(XPathNavigator nav, string Name, object Default)
        {
            XPathNavigator node = nav.SelectSingleNode("/Settings/" + Name);
            // Element text is trimmed. A missing element gives the default's ToString(); for
            // example, false gives "False", which bool.Parse accepts.
            return node == null ? Default.ToString() : node.Value.Trim();
        }

        // A path from the settings; a relative one is taken from the base directory.
        private string FullPath(string Folder)
        {
            // The trailing separator is removed, so "Data\" ends up as the full path ending in
            // "Data".
            return Path.GetFullPath(Path.Combine(BaseDirectory, Folder)).TrimEnd(Path.DirectorySeparatorChar);
        }

        // The licence check: the authentication code in the settings, or else the trial.
        public bool CheckAuthentication(out string Message, bool LogMessage)
        {
            bool valid = false;
            Message = "";
            try
            {
                if (AuthenticationCode != "")
                {
                    // The code is checked against the ASCII bytes of the domain and machine name.
                    FullCodeDetails details = Validator.ValidateCode(Encoding.ASCII.GetBytes(Environment.UserDomainName), Encoding.ASCII.GetBytes(Environment.MachineName), Encoding.ASCII.GetBytes(AuthenticationCode));
                    // Any nonzero ReturnCode counts as invalid. ExpiryDate is only compared when
                    // ExpiryPeriod is positive.
                    if (details.ReturnCode != 0)
                        Message = "Invalid Authentication Code (" + details.ReturnCode + ")";
                    else if (details.ExpiryPeriod > 0 && details.ExpiryDate < DateTime.Now)
                        Message = "Authentication Code expired on " + details.ExpiryDate.ToShortDateString();
                    else
                    {
                        Message = "Authentication Code valid";
                        valid = true;
                    }
                }
                else
                {
                    int days = Validator.DemoDate(1, TrialRegistryKey, "AC", TrialDays);
                    // A result of zero or less means the trial has expired.
                    valid = days > 0;
                    Message = valid ? "Trial: " + days + " days left" : "Trial expired";
                }

                // With LogMessage false, callers can check the licence without writing to the
                // error log.
                if (LogMessage)
                    ErrorLog(Message);
            }
            catch (Exception ex)
            {
                ErrorLog("SupportFunctions:CheckAuthentication : " + ex.Message);
            }
            // An exception leaves valid false, and Message may still be "".
            return valid;
        }

        public static void ErrorLog(string Message)
        {
            // The path comes from the application domain's base directory rather than from
            // settings, so this static method works before or without a SupportFunctions instance.
            WriteLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ErrorLog.txt"), Message);
        }

        public void LogEmail(string ID, string To, string From, string Subject, string PeerIP)
        {
            WriteLog(Path.Combine(DataFolder, "MailLog.txt"), ID + " Mail To: " + To + " From: " + From + " Subject: " + Subject + " IP: " + PeerIP);
        }

        public void LogFile(string ID, string FileName)
        {
            WriteLog(Path.Combine(DataFolder, "MailLog.txt"), ID + " File: " + FileName);
        }

        // Appends a dated line to a log file, and never throws.
        private static void WriteLog(string FileName, string Message)
        {
            try
            {
                // One lock covers both logs, so callers on several threads never append at the
                // same moment. Write failures are dropped, because there is nowhere left to report
                // them.
                lock (LogLock)
                    File.AppendAllText(FileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Message + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
