/*
 * Runs an SMTP listener without authentication that files incoming mail into user folders on disk.
 * Each received message is first saved raw as a GUID-named .msg file in IncomingMailFolder and
 * logged. It is then parsed again and its attachments, related items, or else its body are written
 * into the tracked folder whose last path segment matches a recipient's local part, if the
 * sender's local part passes that folder's Permission list. Dirs holds the tracked folders: the
 * configured roots plus up to two levels beneath them. FileSystemWatchers keep Dirs in step with
 * directory creation, rename and deletion, and when CardDAV is enabled, one .vcf contact per
 * tracked folder name is kept in CardDAVFolder. Callers must set UserFolders, IncomingMailFolder,
 * SupportFunctions and the CardDAV fields before calling Start.
 */
using CleverComponents.InetSuite;
using ExtensionMethods;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace AirCatch
{
    /// <summary>
    /// Owns the SMTP server and the folder table. Every handler catches its own exceptions and
    /// reports them through SupportFunctions.ErrorLog, so one failed message or file event does not
    /// stop the server.
    /// </summary>
    public class MailServer
    {
        /// <summary>
        /// Root folders supplied by the caller. Start reads them to seed Dirs and to create one
        /// recursive watcher per root, so they must be set before Start.
        /// </summary>
        public ConcurrentBag<Folder> UserFolders;
        /// <summary>
        /// All folders mail can be delivered to, each carrying the Permission and subfolder
        /// settings copied from its root. It is not readonly because OnFileDeleted replaces the
        /// whole bag to drop one entry.
        /// </summary>
        private ConcurrentBag<Folder> Dirs = new ConcurrentBag<Folder>();
        /// <summary>
        /// Serialises the add in OnNewFileAdded against the bag swap in OnFileDeleted, so an add
        /// cannot land in a bag that is about to be discarded. Readers enumerate Dirs without
        /// taking it.
        /// </summary>
        private readonly object DirsLock = new object();
        /// <summary>
        /// Target directory for the raw .msg copies. ProcessMailBody reads each copy back from
        /// here.
        /// </summary>
        public string IncomingMailFolder;
        public SupportFunctions SupportFunctions;
        private readonly SmtpServer smtpServer;
        /// <summary>
        /// Copied onto the SMTP server only in Start, so changing it afterwards has no effect until
        /// the next Start.
        /// </summary>
        public int Port = 25;
        /// <summary>
        /// When false, CreateVCard and DeleteVCard do nothing and Start leaves existing .vcf files
        /// alone.
        /// </summary>
        public bool EnableCardDAV;
        /// <summary>
        /// Bit flags read by GetFileName. With UserSubjectAsFileName set, saved files are named
        /// after the mail subject instead of the attachment name.
        /// </summary>
        public SettingsFlags Settings = SettingsFlags.UserSubjectAsFileName;
        public string SDFFile = "";
        /// <summary>
        /// Directory for the generated vCards. Paths are built by joining it to the name with a
        /// backslash.
        /// </summary>
        public string CardDAVFolder = "";

        /// <summary>
        /// Creates the SMTP server with authentication turned off and routes every received message
        /// to smtpServer_MessageReceived. The server does not listen until Start is called.
        /// </summary>
        public MailServer()
        {
            try
            {
                smtpServer = new SmtpServer
                {
                    UseAuth = false
                };
                smtpServer.MessageReceived += new SmtpMessageReceivedEventHandler(smtpServer_MessageReceived);
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:Create : " + ex.Message);
            }
        }

        /// <summary>
        /// Clears old vCards, builds the folder table, attaches watchers, and then opens the SMTP
        /// port. The table is filled before listening begins, so the first message already finds
        /// its folders.
        /// </summary>
        public void Start()
        {
            try
            {
                // Removes every .vcf before GetInitialDirs writes a fresh one per folder, so cards
                // for folders that disappeared while stopped do not linger.
                if (EnableCardDAV)
                {
                    DeleteVCFFiles();
                }

                GetInitialDirs();

                FileSystemWatcher watcher;
                // Each watcher covers a root and everything beneath it through
                // IncludeSubdirectories. Created, Renamed and Deleted events for any depth
                // therefore reach the handlers, which decide by level what to track.
                foreach (var dir in UserFolders)
                {
                    watcher = new FileSystemWatcher(dir.Name);
                    watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                    watcher.IncludeSubdirectories = true;
                    watcher.Filter = "*.*";
                    watcher.Created += new FileSystemEventHandler(OnNewFileAdded);
                    watcher.Renamed += new RenamedEventHandler(OnRename);
                    watcher.Deleted += new FileSystemEventHandler(OnFileDeleted);
                    watcher.EnableRaisingEvents = true;
                }
                smtpServer.Port = Port;
                // The Active check avoids starting a server that is already running when Start is
                // called again.
                if (!smtpServer.Active)
                    smtpServer.Start();
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:Start : " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes only files matching *.vcf directly in CardDAVFolder. A missing folder raises an
        /// exception, which is logged.
        /// </summary>
        private void DeleteVCFFiles()
        {
            try
            {
                var di = new DirectoryInfo(CardDAVFolder);
                foreach (FileInfo file in di.GetFiles("*.vcf"))
                {
                    file.Delete();
                }
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:DeleteVCFFiles : " + ex.Message);
            }
        }

        public void Stop()
        {
            try
            {
                smtpServer.Stop();
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:Stop : " + ex.Message);
            }
        }

        /// <summary>
        /// Handles one delivered message. It parses the message once for the log entry (recipient
        /// list, subject), saves the raw bytes under a fresh GUID, and then passes the saved file
        /// to ProcessMailBody for extraction.
        /// </summary>
        private void smtpServer_MessageReceived(object sender, SmtpMessageReceivedEventArgs e)
        {
            try
            {
                MailMessage msg = new MailMessage();
                msg.LoadMessage(e.Message);
                // A new GUID per message keeps the .msg names unique, so concurrent deliveries
                // never write to the same file.
                string ID = Guid.NewGuid().ToString();
                string FileName = Path.Combine(IncomingMailFolder, ID + ".msg");
                using (var stream = File.OpenWrite(FileName))
                    e.Message.SaveToStream(stream);
                SupportFunctions.LogEmail(ID, msg.ToList.EmailAddresses, e.MailFrom, msg.Subject, e.Connection.PeerIP.ToString());

                // Runs only after the using block has closed the stream, so LoadEml reads a
                // complete file.
                ProcessMailBody(ID, FileName);
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:MessageReceived : " + ex.Message);
            }
        }

        /// <summary>
        /// Delivers one saved message. Sender and each recipient are cut down to their local part.
        /// Each recipient is then matched against Dirs, and the first permitted folder whose last
        /// segment matches receives the attachments and related items. If there are none, it
        /// receives the HTML body, or else the plain-text body, saved as a file.
        /// </summary>
        private void ProcessMailBody(string ID, string FileName)
        {
            try
            {
                Chilkat.Email email = new Chilkat.Email();
                email.LoadEml(FileName);

                string Subject = email.Subject;
                // The subject becomes a file name later, so characters invalid in file names are
                // replaced by spaces; for example, "Q3/Q4 report" becomes "Q3 Q4 report".
                if (Subject != "")
                {
                    foreach (char c in Path.GetInvalidFileNameChars())
                    {
                        Subject = Subject.Replace(c, ' ');
                    }
                }

                string From = email.FromAddress;
                if (From.IndexOf(' ') > 0)
                    From = From.Substring(0, From.IndexOf(' ')).Trim();
                if (From.IndexOf('@') > 0)
                    From = From.Substring(0, From.IndexOf('@')).Trim();

                // Each To address is handled on its own, so one message can be filed into several
                // folders, one per matching recipient.
                for (int j = 0; j <= email.NumTo - 1; j++)
                {
                    string To = email.GetToAddr(j);
                    if (To.IndexOf(' ') > 0)
                        To = To.Substring(0, To.IndexOf(' ')).Trim();
                    if (To.IndexOf('@') > 0)
                        To = To.Substring(0, To.IndexOf('@')).Trim();

                    // ConcurrentBag enumeration order is unspecified, so when several folders
                    // match, which one is chosen is not fixed.
                    foreach (var dir in Dirs)
                    {
                        // "*" admits any sender. Otherwise Permission is a list separated by
                        // semicolons, commas or spaces, compared case-insensitively with the
                        // sender's local part; for example, "scans; admin" admits a sender whose
                        // local part is "Admin".
                        if (dir.Permission == "*" || dir.Permission.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(From, StringComparer.InvariantCultureIgnoreCase))
                        {
                            // The recipient's local part must equal the folder's last path segment
                            // after StringToValidEmailAddress, ignoring case. A folder ending in
                            // "Accounts" is matched by mail sent to an address whose local part is
                            // that converted name.
                            if (To.Equals(dir.Name.Split(Path.DirectorySeparatorChar).Last().StringToValidEmailAddress(), StringComparison.InvariantCultureIgnoreCase))
                            {
                                bool MessageProcessed = false;
                                string FolderName = dir.Name;

                                // The optional subfolder is created on first use, so delivery
                                // never fails just because it is missing.
                                if (dir.UseSubFolder)
                                    FolderName = Path.Combine(FolderName, dir.SubFolderName);

                                if (!Directory.Exists(FolderName))
                                    Directory.CreateDirectory(FolderName);

                                // GetFileName is called before each save, so files already in the
                                // folder, including those saved earlier for this message, push the
                                // name to the next free _N suffix.
                                for (int i = 0; i <= email.NumAttachments - 1; i++)
                                {
                                    string FName = GetFileName(FolderName, Subject, email.GetAttachmentFilename(i));
                                    email.SetAttachmentFilename(i, FName);
                                    email.SaveAttachedFile(i, FolderName);
                                    string FilePath = Path.Combine(FolderName, FName);
                                    // A saved file without an extension is given one detected from
                                    // its content and moved to a free name. If no extension is
                                    // detected, the file stays as saved and is not logged.
                                    if (Path.GetExtension(FName) == "")
                                    {
                                        string extn = FileTypes.GetExtension(FilePath);
                                        if (extn != "")
                                        {
                                            string NewName = GetFileNameWithExtension(FilePath, extn);
                                            File.Move(FilePath, NewName);
                                            SupportFunctions.LogFile(ID, NewName);
                                        }
                                    }
                                    else
                                        SupportFunctions.LogFile(ID, FilePath);
                                    // Any saved attachment or related item marks the message as
                                    // handled, which stops the body from also being written below.
                                    MessageProcessed = true;
                                }

                                for (int i = 0; i <= email.NumRelatedItems - 1; i++)
                                {
                                    string FName = GetFileName(FolderName, Subject, email.GetRelatedFilename(i));
                                    email.SetRelatedFilename(i, FName);
                                    email.SaveRelatedItem(i, FolderName);
                                    string FilePath = Path.Combine(FolderName, FName);
                                    if (Path.GetExtension(FName) == "")
                                    {
                                        string extn = FileTypes.GetExtension(FilePath);
                                        if (extn != "")
                                        {
                                            string NewName = GetFileNameWithExtension(FilePath, extn);
                                            File.Move(FilePath, NewName);
                                            SupportFunctions.LogFile(ID, NewName);
                                        }
                                    }
                                    else
                                        SupportFunctions.LogFile(ID, FilePath);
                                    MessageProcessed = true;
                                }

                                // The body is written only when nothing else was saved and the
                                // subject is non-empty, because the subject supplies the file
                                // name. HTML is preferred over plain text, and each break ends the
                                // search over Dirs for this recipient.
                                if (!MessageProcessed && Subject != "")
                                {
                                    if (email.HasHtmlBody())
                                    {
                                        string NewName = GetFileName(FolderName, Subject, Subject + ".html");
                                        string FilePath = Path.Combine(FolderName, NewName);
                                        using (var writer = new StreamWriter(FilePath))
                                            writer.WriteLine(email.GetHtmlBody());
                                        SupportFunctions.LogFile(ID, FilePath);
                                        break;
                                    }

                                    if (email.HasPlainTextBody())
                                    {
                                        string NewName = GetFileName(FolderName, Subject, Subject + ".txt");
                                        string FilePath = Path.Combine(FolderName, NewName);
                                        using (var writer = new StreamWriter(FilePath))
                                            writer.WriteLine(email.GetPlainTextBody());
                                        SupportFunctions.LogFile(ID, FilePath);
                                        break;
                                    }
                                }
                                // Stops at the first matching folder, so each recipient is
                                // delivered at most once.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:ProcessMailBody : " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a path with the detected extension and avoids collisions by inserting _1, _2 and
        /// so on. For example, "D:\In\Report" with "pdf" gives "D:\In\Report.pdf", or
        /// "D:\In\Report_1.pdf" if that already exists. On an exception it returns the unchanged
        /// path.
        /// </summary>
        private string GetFileNameWithExtension(string FullPath, string Extension)
        {
            try
            {
                int x = 0;
                if (File.Exists(Path.ChangeExtension(FullPath, Extension)))
                {
                    do
                    {
                        x += 1;
                    } while (File.Exists(Path.ChangeExtension(FullPath + "_" + x.ToString(), Extension)));

                    return Path.ChangeExtension(FullPath + "_" + x.ToString(), Extension);
                }

                return Path.ChangeExtension(FullPath, Extension);
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:GetFileNameWithExtension : " + ex.Message);
            }
            return FullPath;
        }

        /// <summary>
        /// Chooses a free file name inside Folder. It keeps only the leaf of the proposed name and
        /// the leaf's extension, optionally swaps the base name for the subject, and appends _N
        /// until no file of that name exists.
        /// </summary>
        private string GetFileName(string Folder, string Subject, string FileName)
        {
            string LeafName = FileName ?? "";
            // Cutting at the last directory or volume separator keeps a name like "..\x\scan.pdf"
            // from pointing outside Folder, leaving "scan.pdf".
            int sep = LeafName.LastIndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar });
            if (sep >= 0)
                LeafName = LeafName.Substring(sep + 1);
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                LeafName = LeafName.Replace(c, ' ');
            }

            try
            {
                int x = 0;
                string extn = Path.GetExtension(LeafName);
                string CoreName = Path.GetFileNameWithoutExtension(LeafName);
                string newName = CoreName;
                // The original extension is kept even when the subject replaces the name. With
                // subject "Invoice", attachment "scan.pdf", and "Invoice.pdf" and "Invoice_1.pdf"
                // already present, the loop stops at x = 2 and returns "Invoice_2.pdf".
                if (Settings.HasFlag(SettingsFlags.UserSubjectAsFileName) && Subject != "")
                    newName = Subject;

                if (File.Exists(Path.Combine(Folder, newName + extn)))
                {
                    do
                    {
                        x += 1;
                    } while (File.Exists(Path.Combine(Folder, newName + "_" + x.ToString() + extn)));
                    newName = newName + "_" + x.ToString();
                }

                return newName + extn;
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:GetFileName : " + ex.Message);
            }
            // Fallback after a logged exception: the sanitised leaf name without any collision
            // check.
            return LeafName;
        }

        /// <summary>
        /// Tracks a newly created directory when its parent is a tracked folder at level 1 or 2.
        /// The new entry inherits the parent's settings, sits one level deeper, and gets a vCard.
        /// Created files, and directories deeper than level 3, are ignored.
        /// </summary>
        public void OnNewFileAdded(object source, FileSystemEventArgs e)
        {
            try
            {
                int pathlevel = 0;
                string parentfolder = new FileInfo(e.FullPath).DirectoryName;
                // Compares without regard to case. If several entries match, the last one
                // enumerated supplies the level.
                foreach (var item in Dirs)
                {
                    if (parentfolder.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase))
                        pathlevel = item.Level;
                }

                if (pathlevel == 1 || pathlevel == 2)
                {
                    if (Directory.Exists(e.FullPath))
                    {
                        var parentdir = GetParentFolder(e.FullPath);
                        if (parentdir != null)
                        {
                            // The existence check stops a directory that is already tracked from
                            // being added a second time.
                            var dir = Dirs.FirstOrDefault(f => f.Name == e.FullPath);
                            if (dir == null)
                            {
                                // The parent is copied before its name and level are changed, so
                                // the parent's own entry is left intact.
                                parentdir = parentdir.Copy();
                                parentdir.Name = e.FullPath;
                                parentdir.Level = pathlevel + 1;
                                lock (DirsLock)
                                    Dirs.Add(parentdir);
                                CreateVCard(e.FullPath.Split(Path.DirectorySeparatorChar).Last());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:OnNewFileAdded : " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the Dirs entry whose name exactly equals the parent directory of NewFolder, or
        /// null when there is none or on error.
        /// </summary>
        private Folder GetParentFolder(string NewFolder)
        {
            try
            {
                string parentfolder = new FileInfo(NewFolder).DirectoryName;
                var folder = Dirs.FirstOrDefault(f => f.Name == parentfolder);
                if (folder != null)
                    return folder;
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:GetParentFolder : " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Applies a directory rename to the table. Every tracked descendant is renamed by
        /// replacing the old path prefix; for example, "C:\Mail\A\X" becomes "C:\Mail\B\X" when "A"
        /// is renamed to "B". The renamed folder's vCard is then replaced.
        /// </summary>
        public void OnRename(object source, RenamedEventArgs e)
        {
            try
            {
                // The Directory.Exists check on the new path limits this to directories, since
                // file renames need no table change.
                if (Directory.Exists(e.FullPath))
                {
                    var dir = Dirs.FirstOrDefault(f => f.Name == e.OldFullPath);
                    if (dir != null)
                    {
                        // Appending the separator to the old path keeps siblings such as
                        // "C:\Mail\AB" from matching a rename of "C:\Mail\A".
                        foreach (var sub in Dirs.Where(f => f.Name.StartsWith(e.OldFullPath + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
                            sub.Name = e.FullPath + sub.Name.Substring(e.OldFullPath.Length);
                        dir.Name = e.FullPath;
                        DeleteVCard(e.OldFullPath.Split(Path.DirectorySeparatorChar).Last());
                        CreateVCard(e.FullPath.Split(Path.DirectorySeparatorChar).Last());
                    }
                }
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:OnRename : " + ex.Message);
            }
        }

        private string GetPermission(string NewFolder)
        {
            string permission = "";
            try
            {
                string parentfolder = new FileInfo(NewFolder).DirectoryName;
                foreach (Folder folder in UserFolders)
                {
                    if (folder.Name == parentfolder)
                    {
                        permission = folder.Permission;
                    }
                }
                if (permission == "")
                {
                    parentfolder = new FileInfo(parentfolder).DirectoryName;
                    foreach (Folder folder in UserFolders)
                    {
                        if (folder.Name == parentfolder)
                        {
                            permission = folder.Permission;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:GetPermission : " + ex.Message);
            }
            return permission;
        }

        /// <summary>
        /// Seeds Dirs from each root and its first two levels of subdirectories, giving them levels
        /// 2 and 3. Every entry copies the root's settings and gets a vCard. Deeper directories are
        /// not tracked.
        /// </summary>
        private void GetInitialDirs()
        {
            try
            {
                foreach (Folder folder in UserFolders)
                {
                    // The root object itself is added, not a copy, so it is the same instance as
                    // in UserFolders.
                    Dirs.Add(folder);
                    CreateVCard(folder.Name.Split(Path.DirectorySeparatorChar).Last());

                    foreach (DirectoryInfo di in new DirectoryInfo(folder.Name).GetDirectories())
                    {
                        var subfolder = folder.Copy();
                        subfolder.Name = di.FullName;
                        subfolder.Level = 2;
                        Dirs.Add(subfolder);
                        CreateVCard(di.FullName.Split(Path.DirectorySeparatorChar).Last());

                        foreach (DirectoryInfo di2 in new DirectoryInfo(di.FullName).GetDirectories())
                        {
                            var subsubfolder = folder.Copy();
                            subsubfolder.Name = di2.FullName;
                            subsubfolder.Level = 3;
                            Dirs.Add(subsubfolder);
                            CreateVCard(di2.FullName.Split(Path.DirectorySeparatorChar).Last());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:GetInitialDirs : " + ex.Message);
            }
        }

        /// <summary>
        /// Drops the entry whose name equals the deleted path and removes its vCard. Deleted files
        /// have no entry and are ignored.
        /// </summary>
        public void OnFileDeleted(object source, FileSystemEventArgs e)
        {
            try
            {
                var dir = Dirs.FirstOrDefault(f => f.Name == e.FullPath);
                if (dir != null)
                {
                    // ConcurrentBag cannot remove a chosen item, so a filtered copy replaces the
                    // whole bag.
                    lock (DirsLock)
                        Dirs = new ConcurrentBag<Folder>(Dirs.Where(f => f != dir));
                    DeleteVCard(e.FullPath.Split(Path.DirectorySeparatorChar).Last());
                }
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:OnFileDeleted : " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the .vcf for a folder name, if one exists, only when CardDAV is enabled.
        /// </summary>
        private void DeleteVCard(string Name)
        {
            try
            {
                if (EnableCardDAV)
                {
                    string filename = CardDAVFolder + "\\" + Name + ".vcf";
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                }
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:DeleteVCard : " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a vCard 2.1 contact for a folder name so mail clients can address that folder.
        /// Any existing card for the name is replaced.
        /// </summary>
        private void CreateVCard(string Name)
        {
            try
            {
                if (EnableCardDAV)
                {
                    string filename = CardDAVFolder + "\\" + Name + ".vcf";
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                    using (StreamWriter sw = new StreamWriter(filename))
                    {
                        sw.WriteLine("BEGIN:VCARD");
                        sw.WriteLine("VERSION:2.1");
                        sw.WriteLine("N;LANGUAGE=en-gb:" + Name);
                        sw.WriteLine("FN:" + Name);
                        sw.WriteLine("X-MS-OL-DEFAULT-POSTAL-ADDRESS:0");
                        // The address is the converted folder name at mail.local, the same form
                        // ProcessMailBody compares against the recipient's local part.
                        sw.WriteLine("EMAIL;PREF;INTERNET:" + Name.StringToValidEmailAddress() + "@mail.local");
                        // The "s" pattern gives yyyy-MM-ddTHH:mm:ss. Appending Z and removing the
                        // dashes and colons turns it into the compact yyyyMMddTHHmmssZ form.
                        sw.WriteLine("REV:" + (DateTime.UtcNow.ToString("s") + "Z").Replace("-", "").Replace(":", ""));
                        sw.WriteLine("END:VCARD");
                    }
                }
            }
            catch (Exception ex)
            {
                SupportFunctions.ErrorLog("MailServer:CreateVCard : " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Each member is a distinct bit, so settings can be combined with | and tested with HasFlag.
    /// </summary>
    [Flags]
    public enum SettingsFlags
    {
        None = 0,
        UserSubjectAsFileName = 1,
        ArchiveMail = 2,
        OverWriteExistingFiles = 4
    }
}
