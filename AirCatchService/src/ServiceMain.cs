/*
 * Runs a Windows service that, once a license check passes in OnStart, starts a background thread
 * which builds and starts the mail server, an optional HTTP server, an optional CardDAV server and
 * a POP3 server from the settings held in supportfunctions. That thread then polls the shared
 * Active flag every second and rechecks the license periodically. When OnStop clears the flag, the
 * loop ends and the thread stops the servers. A timer started by the same thread deletes aged
 * files from the incoming mail folder.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.IO;
using System.Threading;
using System.Configuration;
using System.Diagnostics;
using System.Collections.Concurrent;

namespace AirCatchService
{
    public partial class ServiceMain : ServiceBase
    {
        /// <summary>
        /// Settings and helpers loaded from the service's base directory; the same instance is
        /// passed as the cleanup timer's state.
        /// </summary>
        AirCatch.SupportFunctions supportfunctions = new AirCatch.SupportFunctions(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Cleared by OnStop; the startup thread's loop runs only while it is true.
        /// </summary>
        bool Active;
        Thread startupThread;
        public ServiceMain()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Failures while registering the event-log source are swallowed, so the license check
            // and startup still go ahead.
            try
            {
                if(!EventLog.SourceExists("AirCatchService"))
                {
                    EventLog.CreateEventSource("AirCatchService", "Application");
                }
            }
            catch
            {
            }

            try
            {
                string Message = "";
                // Only a passing check starts the worker thread; otherwise the error is logged and
                // the service stops itself via Stop.
                if(supportfunctions.CheckAuthentication(out Message,true))
                {
                    Chilkat.MailMan mm = new Chilkat.MailMan();
                    mm.UnlockComponent("CHILKAT_UNLOCK_CODE");

                    // Active must be set before the thread starts, or its loop would exit at once.
                    Active = true;
                    startupThread = new Thread(new ThreadStart(StartupThread));
                    // OnStart returns without waiting for the servers to come up, and this thread
                    // does not keep the process alive on its own.
                    startupThread.IsBackground = true;
                    startupThread.Start();
                }
                else
                {
                    AirCatch.SupportFunctions.ErrorLog("Invalid Authentication Code or Trial Expired");
                    Stop();
                }
            }
            catch(Exception ex)
            {
                AirCatch.SupportFunctions.ErrorLog("Service:OnStart : " + ex.Message);
            }
        }

        protected override void OnStop()
        {
            try
            {
                Active = false;
                // Gives the startup thread's one-second polling loop time to see Active as false
                // and stop the servers before OnStop returns.
                Thread.Sleep(3000);
            }
            catch(Exception ex)
            {
                AirCatch.SupportFunctions.ErrorLog("Service:OnStop : " + ex.Message);
            }
        }

        private void StartupThread()
        {
            try
            {
                if (File.Exists(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Configuration.gif.dnc")))
                {
                    // A new Configuration.gif.dnc, as shipped with an update, replaces the
                    // Configuration.gif already there.
                    File.Delete(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Configuration.gif"));
                    File.Move(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Configuration.gif.dnc"), Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Configuration.gif"));
                }

                string Message = "";

                AirCatch.MailServer mailServer = new AirCatch.MailServer();
                Thread HTTPThread = null;
                Thread CardDAVThread = null;
                AirCatch.HttpServer httpServer = null;
                AirCatch.CardDAVServer cardDAVServer = null;

                mailServer.SupportFunctions = supportfunctions;
                    
                mailServer.Port = supportfunctions.MailPort;
                mailServer.IncomingMailFolder = supportfunctions.IncomingMailFolder;

                // The folder is created before the mail server starts; the cleanup timer also
                // enumerates it later.
                if(!Directory.Exists(mailServer.IncomingMailFolder))
                {
                    Directory.CreateDirectory(mailServer.IncomingMailFolder);
                }

                // The mail server gets a ConcurrentBag copy of the configured user folders, not
                // the settings' own collection.
                mailServer.UserFolders = new ConcurrentBag<AirCatch.Folder>(supportfunctions.UserFolders);

                if(supportfunctions.EnableCardDAV)
                {
                    mailServer.EnableCardDAV = true;
                    mailServer.CardDAVFolder = supportfunctions.CardDAVFolder;

                    if (!Directory.Exists(mailServer.CardDAVFolder))
                    {
                        Directory.CreateDirectory(mailServer.CardDAVFolder);
                    }
                }

                // Started only after its port, folders and CardDAV options are set.
                mailServer.Start();

                if(supportfunctions.EnableHttp)
                {
                    httpServer = new AirCatch.MyHttpServer(supportfunctions.HTTPPort, AppDomain.CurrentDomain.BaseDirectory);
                    
                    // Each optional server listens on its own thread; the server objects are kept
                    // so they can be stopped at shutdown.
                    HTTPThread = new Thread(new ThreadStart(httpServer.listen));
                    HTTPThread.Start();
                }

                if(supportfunctions.EnableCardDAV)
                {
                    cardDAVServer = new AirCatch.CardDAVServer(supportfunctions.CardDAVPort, supportfunctions.DataFolder, supportfunctions.CardDAVUserName, supportfunctions.CardDAVPassword);

                    CardDAVThread = new Thread(new ThreadStart(cardDAVServer.listen));
                    CardDAVThread.Start();
                }

                // First cleanup 10 s after startup, then every three hours.
                tmDeleteOldMails = new System.Threading.Timer(DeleteOldMails, supportfunctions, 10000, 3600000 * 3);
                // Start of the current license interval, which the polling loop measures against.
                DateTime dtLicense = DateTime.Now;

                // POP3
                CleverComponents.InetSuite.Pop3Server popServer = new CleverComponents.InetSuite.Pop3Server();
                popServer.Port = supportfunctions.POP3Port;
                popServer.ServerName = "AirCatch POP3 service";
                // A single POP3 account, using the credentials from the settings.
                popServer.UserAccounts.Add(new CleverComponents.InetSuite.MailUserAccountItem(supportfunctions.POP3UserName, supportfunctions.POP3Password));

                popServer.Start();

                while (Active)
                {
                    Thread.Sleep(1000);

                    // Hours is the hours component of the elapsed TimeSpan, so the recheck fires
                    // once four whole hours have passed: 3 h 59 min gives 3, while 4 h 00 min
                    // gives 4 > 3. One-second polling reaches that long before the component wraps
                    // at 24 hours.
                    if ((DateTime.Now - dtLicense).Hours > 3)
                    {
                        dtLicense = DateTime.Now;
                        // A failed recheck stops only the mail server; POP3, HTTP and CardDAV keep
                        // running, and the loop continues until Active is cleared.
                        if (!supportfunctions.CheckAuthentication(out Message,false))
                        {
                            mailServer.Stop();
                            AirCatch.SupportFunctions.ErrorLog("License expired. Mail collection stopped");
                        }
                    }
                }

                // Reached once OnStop clears Active. HTTP and CardDAV are stopped only under the
                // same flags that created them, so their references are set.
                mailServer.Stop();
                popServer.Stop();

                if(supportfunctions.EnableHttp)
                {
                    httpServer.stop();
                }

                if (supportfunctions.EnableCardDAV)
                {
                    cardDAVServer.stop();
                }
            }
            catch(Exception ex)
            {
                // Any exception ends the thread after logging; servers already started are not
                // stopped here.
                AirCatch.SupportFunctions.ErrorLog("Service:StartupThread : " + ex.Message);
            }
        }

        /// <summary>
        /// Timer callback; State is the SupportFunctions instance given to the timer, so the folder
        /// and KeepMails are read again on each run.
        /// </summary>
        static void DeleteOldMails(Object State)
        {
            try
            {
                string IncomingMailFolder = ((AirCatch.SupportFunctions)State).IncomingMailFolder;
                int KeepMails = ((AirCatch.SupportFunctions)State).KeepMails;

                DirectoryInfo di = new DirectoryInfo(IncomingMailFolder);

                foreach (FileInfo fi in di.GetFiles("*.*", SearchOption.AllDirectories))
                {
                    // Searches subfolders too. With KeepMails = 7, a file last written 8 days ago
                    // is deleted and one from 6 days ago stays; with KeepMails = 0, every file is
                    // deleted.
                    if (fi.LastWriteTime.AddDays(KeepMails) <= DateTime.Now)
                    {
                        fi.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch surrounds the whole loop, so one failing delete ends this pass and the
                // remaining files wait for the next run.
                AirCatch.SupportFunctions.ErrorLog("Service:DeleteOldMails : " + ex.Message);
            }
        }

    }
}
