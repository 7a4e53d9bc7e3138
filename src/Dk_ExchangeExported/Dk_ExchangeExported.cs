/*
 * Backs up every Exchange mailbox found in the default address list into per-folder PST files
 * through Redemption RDO sessions, plus the public folders once per run, and after the first run
 * exports only the changes. doExchangeBackup starts ExportThread. Its allMailBoxesToPsts lists the
 * mailboxes and hands each one to a free WorkerThreads slot, which runs copyMailboxToPst to log on
 * and walk the folders with RecursiveFolderExport. Each folder directory keeps a PST and a
 * FolderData record with the sync state and a map from hashed source entry IDs to PST entry IDs.
 * Progress goes through ExportThread.ReportProgress to onStatusChanged, tagged with the slot
 * index, and StopExport is polled throughout.
 */
using System;
using System.Diagnostics;
using System.Security;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Threading;
using System.IO;
using System.DirectoryServices;
using System.Collections.Generic;
using GlobalParameters;
using Redemption;
using Global_Utils;

using Dk_ExchangeObjects;
using DK_ExchangeBackup;
namespace Dk_ExchangeExported
{
    /// <summary>
    /// One instance drives one export run at a time: doExchangeBackup reassigns the fields below
    /// and rebuilds the worker array. The public-folder flags are static, so they are shared with
    /// every other instance in the process.
    /// </summary>
    public class Dk_ExchangeExported
    {
        #region MembersAndProperties
        
        //Export Thread
        BackgroundWorker ExportThread;
        //Export SubThreads 
        BackgroundWorker[] WorkerThreads;
        
        //Members
        string pst_Ext = ".DK_ExchData";
        /// <summary>
        /// Filled with the local machine name by doExchangeBackup and passed as the server to every
        /// LogonExchangeMailbox call, so mailboxes are reached through the Exchange server named
        /// like this host.
        /// </summary>
        string serverName = string.Empty;
        /// <summary>
        /// Public cancel flag that the export code only reads. Dispatch, the logon retries, the
        /// folder loop and the item loop each check it, so work stops at the next check and the
        /// item in progress finishes first. A stop inside the item loop clears saveSyncState, so
        /// that folder's sync state is not advanced. Nothing in this class resets it to false.
        /// </summary>
        public bool StopExport = false;
        /// <summary>
        /// Guards the one-time public folder export across all worker threads and all instances.
        /// The two flags below are static for the same reason, and each doExchangeBackup call
        /// resets them.
        /// </summary>
        static object publicFoldersExportLock = new object();
        /// <summary>
        /// Set once the public folders have been exported; a worker that was waiting on the lock
        /// then finds it true and skips the export.
        /// </summary>
        static bool publicExported = false;
        /// <summary>
        /// Set by the first worker to enter the lock; workers that later read it as true never
        /// touch the lock. If two workers read false at the same moment, both take the lock in
        /// turn, and publicExported keeps the second one from exporting again.
        /// </summary>
        static bool publicIsExporting = false;
        /// <summary>
        /// Filled from the exclusion file by allMailBoxesToPsts and never cleared, so a second run
        /// on the same instance appends the same lines again; the duplicates do not change the
        /// Contains test.
        /// </summary>
        List<string> ExcludeMailboxes = new List<string>();

        //Conversion of TooLong Names to shorter temp names
        ThreadLocal<Dictionary<string, string>> tempLongFileName = new ThreadLocal<Dictionary<string, string>>(() => new Dictionary<string, string>());
        
        
        //Default Properties
        int LocaleID = 1037;
        /// <summary>
        /// LocaleID and CodePageID go to SetLocaleIDs before every logon. The constructor
        /// overwrites these defaults with saved settings, and doExchangeBackup overwrites them
        /// again with its parameters, so a run started by doExchangeBackup uses the values passed
        /// to it.
        /// </summary>
        int CodePageID = 1255;
        /// <summary>
        /// Number of worker slots, which is the most mailboxes exported at the same time; with 4,
        /// the fifth mailbox waits until one of the first four finishes.
        /// </summary>
        int WorkerThreadsCount = 4;
        /// <summary>
        /// Account name joined to the domain name to log on when listing mailboxes, and tried first
        /// when opening each mailbox.
        /// </summary>
        string LogonUserName = "administrator";
        /// <summary>
        /// Root of all output: each mailbox goes under a subfolder named by its address, public
        /// folders under a Public Folders subfolder, and over-long paths temporarily under
        /// TempExports.
        /// </summary>
        string MainExportDir = @"C:\BrilezaExchangeExports";

        //Credentials
        public string Credentials_UserName = string.Empty;
        public string Credentials_Password = string.Empty;
        public string Credentials_Server = string.Empty;
        

        //Events 
        public event Action<string, int> onStatusChanged;
        /// <summary>
        /// Raised once at the end of each ExportThread run, whether it finished, was stopped
        /// through StopExport or hit a caught exception. It is invoked directly on the background
        /// thread, not through ProgressChanged.
        /// </summary>
        public event Action onExportCompleted;
        public string curStatus {get;set;}
    

        #endregion

        #region General
        //Constructor is loading default values as configured in the ui app (app settings)
        public       Dk_ExchangeExported()
        {
            // Saved settings replace the field defaults only when LoadSettings returns true;
            // otherwise the defaults above remain.
            Settings S=new Settings();

            if (S.LoadSettings())
            {
                LocaleID = S.LocaleID;
                CodePageID = S.CodePageID;
                MainExportDir = S.MainExportDir;
                LogonUserName = S.LogonUserName;
                WorkerThreadsCount = S.NumOfThreads;
            
            }


        }

        /// <summary>
        /// Looks only at the per-mailbox workers. It returns false before the first run, while
        /// mailboxes are still being listed, and after the last worker ends, even though
        /// ExportThread may still be posting its closing messages.
        /// </summary>
        public bool isRunning()
        {
            bool result = false;
            if (WorkerThreads != null)
            {
                for (int i = 0; i < WorkerThreads.Length; i++)
                {
                    if (WorkerThreads[i] != null && WorkerThreads[i].IsBusy)
                    { result = true; break; }
                }
            }
            return result;
        }
        /// <summary>
        /// threadNum is passed through as given; in this class it is the worker slot index for most
        /// messages. When there are no subscribers, the message is dropped.
        /// </summary>
        void fireOnStatusChangedEvent(string str,int threadNum)
        {
            if (onStatusChanged != null)
                onStatusChanged(str, threadNum);
        }
        void fireOnExportCompleted()
        {
            if (onExportCompleted!=null)
                onExportCompleted();
        }
        /// <summary>
        /// Starts an export run and returns at once unless WaitForExit is set. The parameters
        /// replace the current settings and the public folder flags are cleared so public folders
        /// export again. A fresh worker array of the given size replaces the old one, and the old
        /// log file is deleted before ExportThread starts.
        /// </summary>
        public void doExchangeBackup(string _ExportPath = @"C:\BrilezaExchangeBackup", string _LogOnUserName = "Administrator", int _LocaleID = 1037, int _CodePage = 1255, int _WorkerThreadsCount = 4,bool WaitForExit=false)
        {
            //Set members according to input parameters
            LogonUserName = _LogOnUserName;
            LocaleID = _LocaleID;
            CodePageID = _CodePage;
            MainExportDir = _ExportPath;
            serverName = System.Environment.MachineName;
            WorkerThreadsCount  = _WorkerThreadsCount;
            // Both flags are static, so clearing them here also re-enables the public folder
            // export for any other instance.
            publicExported = false;
            publicIsExporting = false;

            //Inititate the worker threads array
            WorkerThreads = new BackgroundWorker[WorkerThreadsCount];
            

            // The deletion happens before ExportThread starts, so nothing logged during this run
            // is removed.
            DeleteLog();
           
            
            ExportThread = new BackgroundWorker();
            // ReportProgress throws InvalidOperationException when this is false, and every status
            // message in this class goes through this worker, including those sent from the
            // mailbox worker threads.
            ExportThread.WorkerReportsProgress = true;
            ExportThread.DoWork += new DoWorkEventHandler(ExportThread_DoWork);
            // ProgressChanged is raised on the synchronization context that is current when
            // RunWorkerAsync is called, so onStatusChanged subscribers on a UI thread get their
            // messages on that thread.
            ExportThread.ProgressChanged += new ProgressChangedEventHandler(ExportThread_ProgressChanged);
            ExportThread.RunWorkerAsync();
            //Wait for exit (useful for console application)
            if (WaitForExit)
            {
                // IsBusy stays true until ExportThread_DoWork returns, which comes after its wait
                // for the workers and after onExportCompleted is raised; the check repeats every
                // second.
                while (ExportThread.IsBusy)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }

        }

        private void ExportThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Every ReportProgress call in this class passes a string, so the cast holds.
            // ProgressPercentage is not a real percentage: it carries a worker slot index for
            // per-mailbox messages, 0 for most general ones and 100 for the first completion line.
            fireOnStatusChangedEvent((string)e.UserState, e.ProgressPercentage); 
        }

        /// <summary>
        /// Body of ExportThread: prints a banner, runs the whole mailbox export synchronously,
        /// waits until no worker is busy, prints completion lines unless stopped, and raises
        /// onExportCompleted.
        /// </summary>
        private void ExportThread_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                ExportThread.ReportProgress(0, "**********************************");
                ExportThread.ReportProgress(0, "* Starting Exchange Export");
                ExportThread.ReportProgress(0, "**********************************");
                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Stating Export..", false);
                
                //Call the main export function, when the export is completed the  control will return to this method..
                allMailBoxesToPsts();
                
                ExportThread.ReportProgress(100, "Export Completed!");
                
                // allMailBoxesToPsts catches its own exceptions and can return before reaching its
                // own wait loop, so this loop makes sure no worker is still busy before completion
                // is announced; it checks once a second.
                while (true)
                {
                    //Check if all the worker threads has completed their work, if no - sleep and retry..
                    bool res = false;
                    foreach (BackgroundWorker worker in WorkerThreads)
                    {
                        if (worker != null && worker.IsBusy)
                            res = true;
                    }

                    if (res)
                        Thread.Sleep(1000);
                    else
                        break;
                   
                }

                //Operation was not cancelled.. report completion of all threads
                if (!StopExport)
                {
                    // A pair of completion lines goes to every slot index, including slots that
                    // never got a mailbox, with a 150 ms pause between slots.
                    for (int i = 0; i < WorkerThreads.Length; i++)
                    {
                        ExportThread.ReportProgress(i, "\r\n*******************************************************");
                        ExportThread.ReportProgress(i, "*** Export Thread Completed all it's Tasks! **** ");
                        Thread.Sleep(150);
                    }
                    ExportThread.ReportProgress(0, "");
                    ExportThread.ReportProgress(0, "**********************************");
                    ExportThread.ReportProgress(0, "* All Exports Are Completed!");
                    ExportThread.ReportProgress(0, "**********************************");
                }

                // Called directly on this background thread, so a UI handler has to marshal to its
                // own thread itself.
                fireOnExportCompleted();
            }
            catch (Exception ex)
            {
                // Only exceptions that escape the steps above land here; the run still ends with
                // onExportCompleted, so listeners are not left waiting.
                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(ex.Message, true);
                ExportThread.ReportProgress(0, "CRITIAL ERROR!");
                ExportThread.ReportProgress(0, "Please Verify Credentials.");
                fireOnExportCompleted();
            }
        }
        #endregion

        #region Export

        //Get Mailboxes and start exports.. 
        public void allMailBoxesToPsts()
        {
            //Search For MailBoxes
            Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Searching for mailboxes ... ", false);
            try
            {
                // This session only lists mailboxes. It is logged off before any worker starts,
                // and each worker opens its own sessions in GetMailBox.
                RDOSession session = new RDOSession();

                ExportThread.ReportProgress(0, string.Format("Setting Language Parameters : Locale={0} ,Codepage={1}", LocaleID, CodePageID));
                // Locale and code page are set before logon, in the same order GetMailBox uses.
                session.SetLocaleIDs(LocaleID, CodePageID);
                
                // Builds DOMAIN\name and resolves it to the account's full name through
                // GetFullName. If that lookup fails, GetFullName returns the exception text, and
                // that text is what reaches LogonExchangeMailbox.
                string LongLoggingUserName = GetFullName(GetDomainName() + @"\" + LogonUserName);
                
                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(string.Format("Getting Mailboxes as username : {0} (Server: {1})", LongLoggingUserName, serverName), false);
                session.LogonExchangeMailbox(LongLoggingUserName, serverName);
 
                // Walks every entry of the default address list once, keeping only the matching
                // addresses in mailBoxes.
                var addrEntries = session.AddressBook.DefaultAddressList.AddressEntries;
                List<string> mailBoxes = new List<string>();
                
                //Collect All Mailboxes

                foreach (RDOAddressEntry addrEntry in addrEntries)
                {
                    // The address is lower-cased before the match, so any casing of the word
                    // matches. The address string, not the display name, becomes the key for
                    // exclusion, for the output folder name and for the mailbox logon.
                    try
                    {
                        //display type 0 is a mail user
                        if (addrEntry.DisplayType == 0 && addrEntry.Address.ToLower().Contains("recipients"))
                        {
                            Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(string.Format("MailBox Found : {0}", addrEntry.Address), false);
                
                            //we want only mailboxes..
                            mailBoxes.Add(addrEntry.Address);
                        }
                    }
                    //in some cases reading address book or compiling display name may fail,
                    //ignore and continue.
                    catch (Exception ex)
                    {
                        Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Read MailBox Data Failed :", true);
                        Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(ex.Message, true);
                    }

                }

                //List of found mailboxes
                try
                {
                    // Overwrites a fixed text file with the found addresses, one per line; any
                    // failure, such as a missing folder, is ignored and the export goes on.
                    using (StreamWriter SW = new StreamWriter(@"c:\program files\brileza\MailBoxesFound.txt"))
                    {
                        foreach (String mb in mailBoxes)
                            SW.WriteLine(mb);
                    }
                }
                catch { }

                
                //Special Handling for ExcludedMailbox File.. this file contains one mailbox name per line which should be excluded from the export..
                string excludedMailBoxesFilename = "ExcludedMailBoxes.txt";
                // The relative file name is resolved against the process's current directory. To
                // exclude a mailbox, a line must equal its address exactly, case and spaces
                // included. A missing file is created empty so it is there to edit next time.
                try
                {
                    if (File.Exists(excludedMailBoxesFilename))
                    {
                        using (StreamReader sr = new StreamReader(excludedMailBoxesFilename))
                        {
                            while (!sr.EndOfStream)
                            {
                                ExcludeMailboxes.Add(sr.ReadLine());
                            }
                        }
                    }
                    else File.Create(excludedMailBoxesFilename).Close();
                }
                catch { }
                
                
                //IMPORTANT! 
                //Logoff so we don't lock the logon user mailbox
                session.Logoff();

                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("", false);
                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Stating MailBoxes Exports...", false);
 
                //Export each mailbox
                foreach (String mailboxUserName in mailBoxes)
                {

                    //Skip excluded mailboxes..
                    if (ExcludeMailboxes.Contains(mailboxUserName))
                    {
                        Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(@"--Notice!-- > Skipping excluded mailbox : " + mailboxUserName, false);
                        continue;
                    }

                    //Stop process if need..
                    if (StopExport)
                        break;

                    
                    // Scans the slots from index 0 and takes the first one that is unused or idle,
                    // so lower slots are reused first; when all are busy it re-scans every second
                    // until one frees up.
                    int workerIndex = -1;

                    //If there is at least one idle thread in the BackgroundWorkers array use it..
                    while (workerIndex == -1)
                    {
                        for (int i = 0; i < WorkerThreads.Length; i++)
                        {
                            if ((WorkerThreads[i] == null || !WorkerThreads[i].IsBusy))
                            {
                                workerIndex = i;
                                break;
                            }

                        }
                        if (workerIndex == -1)
                            Thread.Sleep(1000);
                    }
                    
                  
                    //Multithreaded..
                    if (WorkerThreads[workerIndex] == null)
                    {
                        // A slot's BackgroundWorker is created on first use and then reused; the
                        // DoWork handler is attached only at creation, so each later
                        // RunWorkerAsync on that worker runs the handler once.
                        WorkerThreads[workerIndex] = new BackgroundWorker();
                        WorkerThreads[workerIndex].DoWork += new DoWorkEventHandler(Dk_ExchangeExported_DoWork);

                    }
                    // Waits 250 ms before each dispatch. The argument array holds the mailbox
                    // address and then the slot index, and copyMailboxToPst_ThreadFunc unpacks it
                    // in that order.
                    Thread.Sleep(250);
                    
                    //After Choosing one thread, assign a new export task..
                    WorkerThreads[workerIndex].RunWorkerAsync(new object[] { mailboxUserName, workerIndex });
                   
                }
                
                
                //Wait for all worker threads to complete their tasks...  
                while (true)
                {
                    // Final wait for all slots, checking every two seconds. After a StopExport
                    // break it still waits for the mailboxes already running to reach their next
                    // stop check.
                    bool res = false;
                    foreach (BackgroundWorker worker in WorkerThreads)
                    {
                        if (worker != null && worker.IsBusy)
                        {
                            res = true;
                            break;
                        }
                    }

                    if (res)
                        Thread.Sleep(2000);
                    else
                        break;
                    
                }

                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Exchange Mailboxes Export Completed!", false);
            }
            catch (Exception ex)
            {
                // Any failure in listing or dispatch lands here; a failed logon for the listing
                // session, for example, ends the whole mailbox pass before any mailbox is
                // exported.
                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("General Error!:", true);
                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(ex.Message, true);
            }
        }

        /// <summary>
        /// Shared DoWork handler of every worker slot; e.Argument is the object array built when
        /// the mailbox was dispatched.
        /// </summary>
        void Dk_ExchangeExported_DoWork(object sender, DoWorkEventArgs e)
        {
            copyMailboxToPst_ThreadFunc(e.Argument);
        }

        //Thread function for concurrent thread export
        void copyMailboxToPst_ThreadFunc(object MailBoxData)
        {
           
            
            // Index 0 is the mailbox address and index 1 the slot index, matching the order used
            // in allMailBoxesToPsts.
            object[] mbData = (object[])MailBoxData;
            //get mailbox username as string
            string userName = (string)mbData[0];
            //thread num for status updates..
            
            int ThreadNum = (int)mbData[1];
           
            // Runs the whole mailbox export on this worker thread; the slot index becomes
            // ThreadNum, so every progress message from it carries that index.
            copyMailboxToPst(serverName, userName, MainExportDir, ThreadNum);

            // These lines are reported even when copyMailboxToPst returned early, for example
            // after a failed logon or a stop request.
            ExportThread.ReportProgress(ThreadNum, "*****************************************************");
            ExportThread.ReportProgress(ThreadNum, "*** Mailbox Export Completed : " + userName);
        }
     
        //The main function for mail exports per mailbox.. called for each mailbox (possibly in a different thread)
        public void copyMailboxToPst(string serverName, string userName, string OutFolder, int ThreadNum)
        {
            //Retry logon to overcome intermittent exchange errors
            RDOStore store = null;
            // Makes up to 100 logon attempts. Each attempt tries the configured logon account
            // first, then the mailbox's own address, and sleeps 5 seconds when both fail, so
            // giving up takes at least 500 seconds of sleeping. StopExport is checked at the start
            // of each attempt.
            for (int i = 0; i < 100; i++)
            {

                if (StopExport)
                    return;

                //first try logging on with group username (supposedly privillaged account)..
                store = GetMailBox(ThreadNum, userName, false);
				
				//if failed log on with the username parameter
                if (store == null)
                {
                    ExportThread.ReportProgress(ThreadNum, "Faile loggin in as " + userName);
                    store = GetMailBox(ThreadNum, userName, true);
                }

				//if failed again try log on with group username again.. maybe it will work..
                if (store == null)
                {
                    ExportThread.ReportProgress(ThreadNum, "Faile loggin in as " + LogonUserName);
                    Thread.Sleep(5000);
                }
                else
                    break;
            }

            //Check if we logged succesfully..
            if (store == null)
            {
                // Once every attempt has failed, the mailbox is skipped with only a log line; the
                // caller still reports it as completed.
                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("***ERROR*** Error Loggin into Exchange MailBox (Check Permissions) - " + userName, true);
                return;
            }
            else
                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("***** SUCCESS ***** Loggin into Exchange MailBox - " + userName, false);

            //String for Temporary pst filename
            string pstName = userName + " MailBox";

            //Folder for each mail box..
            string userFolder = OutFolder + "\\" + userName;

            // The server name shown here is read from the session that opened the store.
            ExportThread.ReportProgress(ThreadNum, "Successfuly Logged on to " + store.Session.ExchangeMailboxServerName + " MailBox " + userName);

            //if mailbox folder doesn't exist create it
            try
            {
                // If the mailbox folder cannot be created, this mailbox is skipped entirely.
                if (!Directory.Exists(userFolder))
                {
                    ExportThread.ReportProgress(ThreadNum, "Creating Target Dir : " + userFolder);
                    Directory.CreateDirectory(userFolder);
                }
            }
            catch
            {
                ExportThread.ReportProgress(ThreadNum, "Error Creating Target Dir : " + userFolder);
                ExportThread.ReportProgress(ThreadNum, "Mailbox skipped : " + userName);
                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Error Createing Main Export Path!", true);
                return;
            }


            //Start Export, from the root MailBox Dir if first for exporting public folders (which happens once..)
            
            if (!publicIsExporting)
            {
                // The first worker to get here exports the public folders, using its own mailbox
                // session, into MainExportDir rather than the mailbox folder. Other workers either
                // skip the lock because publicIsExporting is already true, or wait on it and then
                // find publicExported set.
                lock (publicFoldersExportLock)
                {
                    publicIsExporting = true;
                    if (!publicExported)
                    {
                        // The public folder tree starts at the children of the \\Public Folders
                        // path. The name Public Folders both labels the PSTs and makes
                        // RecursiveFolderExport log each folder name.
                        RecursiveFolderExport(MainExportDir + "\\Public Folders", "Public Folders", store, store.Session, ThreadNum, store.Session.GetFolderFromPath(@"\\Public Folders").Folders);
                        publicExported = true;
                    }
                }
            }
            
            //Recurive export function
            RecursiveFolderExport(userFolder, pstName, store, store.Session, ThreadNum);

            //Log off
            store.Session.Logoff();

            //Change Long file and folder names to db value
            //Files with too long filename or paths where exported with temp filenames..
           
            if (tempLongFileName.Value.Count > 0)
            {
                // tempLongFileName is per thread, so it holds only the over-long paths that
                // RecursiveFolderExport recorded for this mailbox on this worker. Each entry maps
                // the intended long file path to its temp file path, and every file in the temp
                // folder is moved to the long folder.
                GlobalCommands GB = new GlobalCommands();
                foreach (KeyValuePair<string, string> kp in tempLongFileName.Value)
                {
                    List<string> files = new List<string>();
                    List<string> dirs = new List<string>();
                    
                    // Both paths lose their file name. For a temp path ending in
                    // \TempExports\T\H\FolderData.DK_ExchData, tmp becomes the ...\H folder and
                    // longTarget the folder the file was meant to be in.
                    string tmp = kp.Value.Substring(0, kp.Value.LastIndexOf(@"\"));                 
                    string longTarget = kp.Key.Substring(0, kp.Key.LastIndexOf(@"\"));

                    GB.GetFilesAndDirs(tmp, out files, out dirs, false);
                    foreach (string file in files)
                    {
                        // fileName keeps the leading backslash, since Substring starts at the last
                        // separator. A file ...\H\FolderData_Part_1.DK_ExchData yields
                        // \FolderData_Part_1.DK_ExchData, which can be appended to either folder
                        // without adding a separator.
                        string fileName = file.Substring(file.LastIndexOf(@"\"));
                        string source = tmp + fileName;
                        string target = longTarget + fileName;
                        Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(source + " --> " + target,false);
                        GB.MoveWithCreateDir(source, target,false);
                    }
                    // After the move the temp folder is deleted, then its parent named by ticks,
                    // then TempExports itself, going up the three levels the temp path was built
                    // with.
                    GB.DeleteLongDirectory(tmp);

                    string parent = tmp.Substring(0, tmp.LastIndexOf(@"\"));
                    GB.DeleteLongDirectory(parent);

                    parent = parent.Substring(0, parent.LastIndexOf(@"\"));
                    GB.DeleteLongDirectory(parent); //Up three dirs

                   
                }
                // Cleared so the next mailbox run on this pool thread does not move the same
                // entries again.
                tempLongFileName.Value.Clear();
            }

        }


        //Get People Full name in Domain
        public string GetFullName(string strLogin)
        {
            // Looks up the account's full name through the WinNT provider. On any failure it
            // returns the exception message instead of a name, and callers use the result as it
            // is.
            string strFullName = "";

            // The domain part ends at the first backslash, or at the first @ when there is none;
            // for DOM\admin this gives domain DOM and name admin.
            int nDomainSeparator = strLogin.IndexOf('\\');

            if (nDomainSeparator == -1)
            {
                nDomainSeparator = strLogin.IndexOf('@');
            }

            // format for WinNT: WinNT://DomainName/LogonName
            // LogonName/DomainName => WinNT://DomainName/LogonName

            string strDomain;
            string strName;

            if (nDomainSeparator != -1)
            {
                strDomain = strLogin.Substring(0, nDomainSeparator);
                strName = strLogin.Substring(nDomainSeparator + 1);
            }
            else
            {
                // Without a separator, the name is looked up on the local machine.
                strDomain = Environment.MachineName;                       
                strName = strLogin;
            }

            DirectoryEntry theUser = null;
            try
            {
                theUser = new
                 DirectoryEntry("WinNT://" + strDomain + "/" + strName);
                PropertyCollection theUserProperties = theUser.Properties;
                object objFullName = theUserProperties["FullName"].Value;
                strFullName = objFullName.ToString();

            }
            catch (Exception ex)
            {
                strFullName = ex.Message;
            }

            return strFullName;
        } 
      
        //Log into mailbox
        private RDOStore GetMailBox(int ThreadNum, string userName, bool LogAsUserName)
        {
            RDOStore store = null;
            try
            {
                //create session
                RDOSession session = new RDOSession();

                //log on..
                ExportThread.ReportProgress(ThreadNum, string.Format("Setting Language Parameters : Locale={0} ,Codepage={1}", LocaleID, CodePageID));
                session.SetLocaleIDs(LocaleID, CodePageID);

                ExportThread.ReportProgress(ThreadNum, "Starting a new session..");

                try
                {
                    //Log on as mailbox owner
                    if (LogAsUserName)
                    {
                        //Try login anyway..
                        try
                        {
                            session.LogonExchangeMailbox(userName, serverName);
                        }
                        catch
                        {
                            //If fail, try to log at domain level
                            try
                            {
                                string longName = GetFullName(GetDomainName() + @"\" + userName);
                                session.LogonExchangeMailbox(longName, serverName);
                            }
                            catch
                            {
                                // Returning here bypasses the outer catch, so the plain
                                // LogonUserName fallback below is reached only from the else
                                // branch.
                                return null;
                            }
                        }
                    }
                    //log as the logon user at domain level
                    else
                    {
                        string longName = GetFullName(GetDomainName() + @"\" + LogonUserName);
                        session.LogonExchangeMailbox(longName, serverName);
                    }


                }
                catch
                {
                    //try logon as logon group user
                    try
                    {
                        session.LogonExchangeMailbox(LogonUserName, serverName);
                    }
                    catch
                    {
                        return null;
                    }
                }




                //start  a process..
                ExportThread.ReportProgress(ThreadNum, "Starting a mailbox session...");
                //Try to open currently logged mailbox using usernname, faliure means connected to wrong mailbox,
                //Exits on error..

                try
                {
                    try
                    {
                        // GetSharedMailbox is tried first and GetSharedMailBoxEx second. A store
                        // whose IPMRootFolder has no Folders collection counts as a failed open,
                        // and a failure of both returns null.
                        store = session.GetSharedMailbox(userName);
                        //Check that we connected succesfully..
                        if (store.IPMRootFolder.Folders == null)
                            throw new Exception("IPMRootFolder is null");
                    }
                    catch
                    {
                        store = session.GetSharedMailBoxEx(userName, 1, 0);

                        if (store.IPMRootFolder.Folders == null)
                            throw new Exception("IPMRootFolder is null");
                    }
                }
                catch
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Only exceptions from creating the session, setting the locale or the progress
                // calls reach here; store is still null then, so the caller treats it as a failed
                // logon.
                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Unknown Error : " + ex.Message, true);
            }

            return store;

        }

        //gets the current computer domain.. 
        public static string GetDomainName()
        {
            // Returns the host's DNS domain from its IP configuration, used as the prefix of the
            // DOMAIN\name logon names built in this class.
            return IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }

      
        //Main export function
        private void RecursiveFolderExport(string OutFolder, string pstName, RDOStore mailbox, RDOSession session, int ThreadNum, RDOFolders subFolders = null)
        {

            // Exports each folder in subFolders, or the mailbox's top-level folders, into its own
            // directory under OutFolder, depth first: a folder's children are exported before its
            // own items. OutFile is declared here so the outer catch can log the last file in use.
            string OutFile = "";
            GlobalCommands gb = new GlobalCommands();
            try
            {
           
                //Get mailbox top folder
                List<RDOFolder> folderList = new List<RDOFolder>();
                try
                {
                    // A null subFolders means the top of a mailbox, so the root folder's children
                    // are used.
                    if (subFolders == null)
                    {
                        RDOFolder rootFolder = mailbox.IPMRootFolder;
                        subFolders = rootFolder.Folders;
                    }
                    
                    //make a copy as a list
                    for (int i = 0; i < subFolders.Count; i++)
                    {
                        try
                        {
                            // RDO collections are 1-based, hence i + 1. Copying into a list first
                            // lets a single unreadable subfolder be logged and skipped instead of
                            // ending the walk.
                            folderList.Add(subFolders[i + 1]);
                        }
                        catch
                        {
                            Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(string.Format("Error reading a subfolder in : {0} at index : {1} - subfolder is skipped!",pstName,i+1), true);
                        }
                    }

                }
                catch
                {
                    Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Error in getting IPMRootFolder for " + pstName, true);
                }

                //Per folder
                foreach (RDOFolder folder in folderList)
                {
                    //Set when the folder has no data file yet (first export of this folder)
                    bool firstExport = false;

                    //Set when the sync state may be saved after the export
                    bool saveSyncState = false;

                    //used for multiple pst splitting when reaching file limit
                    List<IRDOPstStore> stores = new List<IRDOPstStore>();


                    // A stop request ends this level before its next folder, and the levels above
                    // end the same way as control returns to them.
                    if (StopExport)
                        break;

                    if (pstName == "Public Folders")
                        Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Public Folder : " + folder.Name, false);

                    ExportThread.ReportProgress(ThreadNum, pstName+" : * " + folder.Name);

                    // The directory name is the StringToUniqueInt64 value of the folder name, so
                    // folder names with any characters produce a plain numeric directory; the
                    // readable name goes into the FolderData file name instead.
                    string curOutFolder = string.Format("{0}\\{1}", OutFolder, new Global_Utils.Global_Utils().StringToUniqueInt64(folder.Name));
                    curOutFolder = curOutFolder.Replace('/', '\\');

                    //Fix bad looking paths caused by      \a\b\\ -> \a\b\
                    curOutFolder = curOutFolder.Replace(@"\\", @"\");

                    // A folder's first PST is FolderData plus pst_Ext in its directory; split
                    // parts later get _Part_N inserted before the extension.
                    OutFile = string.Format(@"{0}\FolderData{1}", curOutFolder, pst_Ext);


                    // Paths over 254 characters go to MainExportDir\TempExports\TICKS\HASH
                    // instead, and the long-to-temp pair is recorded for copyMailboxToPst to move
                    // back. If the long PST already exists, its directory's files are moved into
                    // the temp folder first, so the incremental state carries over.
                    if (OutFile.Length > 254)
                    {

                        Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Warning : Filename too long , will use temp short filename- > "+ OutFile,false);

                        //temp file and folder name
                        String tempFolder = MainExportDir + @"\TempExports\" + DateTime.Now.Ticks.ToString() + @"\" + new Global_Utils.Global_Utils().StringToUniqueInt64(folder.Name).ToString();
                        String tempOutFile = string.Format(@"{0}\FolderData{1}", tempFolder, pst_Ext);
                        
                        //For later use when we restore
                        tempLongFileName.Value.Add(OutFile, tempOutFile);

                        gb.CreateNewDir(tempFolder);
                        if (gb.CheckFileOrDirExists(OutFile))
                        {
                            List<string> files = new List<string>();
                            List<string> dirs = new List<string>();
                            gb.GetFilesAndDirs(curOutFolder, out files, out dirs, true);
                            foreach (string file in files)
                            {
                                string fileName = file.Substring(file.LastIndexOf(@"\"));
                                string source = curOutFolder + fileName;
                                string target = tempFolder + fileName;
                                gb.MoveWithCreateDir(source, target, false);
                            }
                        }

                        // From here on OutFile and curOutFolder point into the temp folder, so the
                        // flag, the PST and the FolderData file are all written there.
                        OutFile = tempOutFile;
                        curOutFolder = tempFolder;
                    }


                    //Create the export sub directory
                    try
                    {
                        // If the directory cannot be created, the folder and its children are
                        // skipped and the loop goes on to the next sibling.
                        if (!gb.CheckFileOrDirExists(curOutFolder))
                            gb.CreateNewDir(curOutFolder);
                    }
                    catch
                    {
                        Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Error Creating Export SubDir - " + curOutFolder, true);
                        continue;
                    }

                    IRDOPstStore outStore = null;
                    Dk_ExchangeObjects.Dk_ExchangeObjects.FolderData FD = null;
                    RDOSyncMessagesCollection syncCollection = null;

                    try
                    {
                        // The FolderData path is the folder name inside curOutFolder, with invalid
                        // file name characters and '/' turned into spaces and the end trimmed: a
                        // folder named a/b? gives ...\a b. A name that trims to nothing leaves a
                        // trailing backslash, and Illegal_Folder_Name is appended in its place.
                        string tmp = (ClearIllegalPathChars(curOutFolder + "\\" + ClearIllegalFileNameChars(folder.Name,' '),' ')).TrimEnd(' ');
                        if (tmp.EndsWith(@"\"))
                        {
                            tmp += "Illegal_Folder_Name";
                        }
                        FD = new Dk_ExchangeObjects.Dk_ExchangeObjects.FolderData(tmp);
                    }
                    catch
                    {
                        Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Error in creating FolderDataFile for : " + curOutFolder + "\\" + folder.Name, true);
                        continue;
                    }

                    //Duplicate all items in IPM Root
                    if (folder.Name == "Favorites")
                    {
                        //Create Pst
                        outStore = session.Stores.AddPSTStore(OutFile, null, pstName);
                        stores.Add(outStore);
                        // Favorites is copied whole into the PST root on every run, without sync
                        // data. No Working flag is written and saveSyncState stays false, so no
                        // sync string is stored for it.
                        folder.CopyTo(outStore.IPMRootFolder);
                    }
                    else
                    {
                        //Call this function for each subfolder
                        if (folder.Folders.Count > 0)
                        {
                            try
                            {
                                // Children are exported before this folder's own items, into
                                // subdirectories of this folder's directory; an exception there is
                                // logged and the parent's export continues.
                                RecursiveFolderExport(curOutFolder, pstName, mailbox, session, ThreadNum, folder.Folders);
                            }
                            catch
                            {
                                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Error in recursive function on folder " + folder.Name + " " + pstName, true);

                            }
                        }
                        RDOFolder2 RDOf = null;
                        try
                        {
                            // The cast gives access to ExchangeSynchronizer. If it fails, RDOf
                            // stays null, the SyncItems call below throws into its empty catch,
                            // and this folder's items are not exported.
                            RDOf = (RDOFolder2)folder;
                        }
                        catch
                        {
                            Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Error in convertings to folder2 type : " + folder.Name, true);
                        }

                        //Reset flag
                        string flagFile = curOutFolder+@"\Working.flg";
                        try
                        {    
                            // Working.flg is written before items are copied and removed only
                            // after the item loop, so finding it means an earlier run stopped
                            // mid-folder. The data file, the PST, the flag and everything listed
                            // under the directory are then deleted, so Deserialize fails below and
                            // the folder is exported again from scratch.
                            if (gb.CheckFileOrDirExists(flagFile))
                            {
                                //Delete old data in current directory.. This clears any possible corruption caused by previous failed exporst..
                                bool result = true;
                                if(gb.CheckFileOrDirExists(FD.DataFullName))
                                    if(!gb.DeleteLongFile(FD.DataFullName))
                                        result=false;

                                if(gb.CheckFileOrDirExists(OutFile))
                                    if(!gb.DeleteLongFile(OutFile))
                                        result=false;
                                
                                if (gb.CheckFileOrDirExists(flagFile))
                                {
                                    if(!gb.DeleteLongFile(flagFile))
                                        result = false;
                                }   

                                //recursive cleanup..
                                List<string> files = new List<string>();
                                List<string> dirs = new List<string>();
                                gb.GetFilesAndDirs(curOutFolder, out files, out dirs, true);
                                foreach (string f in files)
                                {
                                    if(!gb.DeleteLongFile(f))
                                        result=false;
                                }
                                foreach (string d in dirs)
                                {
                                    gb.DeleteLongDirectory(d);
                                }

                                // Any failed deletion throws to the catch, which returns from this
                                // level rather than continuing, so the remaining sibling folders
                                // are not exported in this run.
                                if (!result)
                                    throw new Exception();
                                
                            }
                        }
                        catch
                        {
                            Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Failed to reset folder : " + OutFolder, true);
                            return;
                        }


                        try
                        {
                            // A data file without its PST would hold entry IDs that no longer
                            // point anywhere, so it is deleted and the folder is treated as a
                            // first export.
                            if (!gb.CheckFileOrDirExists(OutFile))
                                gb.DeleteLongFile(FD.DataFullName);
                        
                        }
                        catch {}
                        //Try to read the Data file, on fail reset folder
                        if (!FD.Deserialize())
                        {

                            //Check for leftover files, if found delete 
                            firstExport = true;
                            // A missing or unreadable data file marks a first export. Only files
                            // directly in the directory are deleted, since GetFiles does not
                            // recurse, so the children's subdirectories survive; each failed
                            // delete is ignored.
                            try
                            {
                                FileInfo[] files2 = (new DirectoryInfo(curOutFolder)).GetFiles();
                                foreach (FileInfo myFile in files2)
                                {
                                    try
                                    {
                                        myFile.Delete();
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch { }
                        }
                        // A new record takes the folder's current name; a record read from disk
                        // keeps the name it was saved with.
                        if (FD.FolderName == String.Empty)
                        {
                            FD.FolderName = folder.Name;
                        }



                        //Sync or incremental export
                        try
                        {
                            // The saved sync string makes the synchronizer return only the changes
                            // since the last saved state. syncCollection stays null when the
                            // folder has no items or the call throws, and then no items are
                            // written for this folder.
                            if (folder.Items.Count > 0)
                                syncCollection = RDOf.ExchangeSynchronizer.SyncItems(FD.ItemsSyncString);
                        }
                        catch
                        {}
                        // Set only when the PST is found corrupt; it keeps Working.flg in place so
                        // the next run wipes this folder and exports it again.
                        bool doDelete = false;
                        //If sync was detected and sync hasn't been cancelled
                        if (syncCollection != null && syncCollection.Count > 0 && !StopExport)
                        {
                           
                            Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(string.Format("Processing {0} items of {1}",syncCollection.Count,folder.Name), false);
                            //set flag
                            try
                            {
                                // The flag is written before the PST is touched, so an interrupted
                                // run leaves it behind. If it cannot be written, this level
                                // returns and later sibling folders are skipped.
                                StreamWriter SW = new StreamWriter(flagFile);
                                SW.WriteLine();
                                SW.Close();
                                SW.Dispose();
                            }
                            catch
                            {
                                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Failed to create 'WorkingFlag' at folder : " + OutFolder, true);
                                return;
                            }

                            //Create Pst
                            outStore = session.Stores.AddPSTStore(OutFile, null, pstName);

                            stores.Add(outStore);

                            try
                            {
                                // The data file is removed before any item is processed and
                                // rewritten after each item, so a crash leaves either a fresh
                                // record or the Working flag for the next run to handle.
                                File.Delete(FD.DataFullName);
                            }
                            catch
                            {
                            }
                            
                            //Iterate items in sync collection and write items to PST.
                            //Sync collection can conatin new items, updates or deleted items 
                            if (syncCollection.Count > 0)
                            {
                                
                                saveSyncState = true;
                                // Counts the PST files added beyond the first one during this
                                // call.
                                int storesSplitCount = 0;

                                // syncCollection is 1-based, so item i is read at i + 1.
                                for (int i = 0; i < syncCollection.Count; i++)
                                {
                                    //Stop process if need..
                                    if (StopExport)
                                    {
                                        saveSyncState = false;
                                        break;
                                    }

                                    string strMsg = string.Format("{0}: Msg {1} of {2} ", pstName+" : * " + folder.Name, i + 1, syncCollection.Count);
                                    
                                    ExportThread.ReportProgress(ThreadNum, strMsg);

                                    //Check item type
                                    var itemType = syncCollection[i + 1].Kind;
                                    
                                    
                                    //deletion..
                                    try
                                    {
                                        // A deletion maps the source EntryID through the same hash
                                        // to the PST entry ID recorded when the item was copied.
                                        // It looks for that ID only among the PSTs in stores,
                                        // which are those opened during this call.
                                        if (itemType == rdoSyncItemKind.sykDelete)
                                        {
                                            //nothing to delete on a first export
                                            if (firstExport)
                                                continue;

                                            try
                                            {
                                                long hash = new Global_Utils.Global_Utils().StringToUniqueInt64(syncCollection[i + 1].EntryID);
                                                if (FD.EntryIds.ContainsKey(hash))
                                                {
                                                    //loop throiugh possible Pst'S-To find the message..
                                                    RDOMail msgToDel = null;
                                                    for (int pstCount = 0; pstCount < stores.Count; pstCount++)
                                                    {
                                                        try
                                                        {
                                                            msgToDel = stores[pstCount].GetMessageFromID(FD.EntryIds[hash]);
                                                            if (msgToDel != null)
                                                                break;
                                                        }
                                                        catch { }
                                                    }

                                                    // Sets an expiry in the past before deleting the
                                                    // copy held in the archive; a copy not found there
                                                    // is left and only its record is dropped.
                                                    if (msgToDel != null)
                                                    {
                                                        msgToDel.ExpiryTime = new DateTime(2000, 1, 1);
                                                        msgToDel.Delete(0);
                                                    }
                                                    FD.EntryIds.Remove(hash);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(strMsg + "(Error in Delete Msg)", true);
                                                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(ex.Message, true);
                                                saveSyncState = false;
                                                break;
                                            }

                                        }
                                        //Adding an item
                                        else
                                        {
                                            // The new copy is taken to land at the end of the PST
                                            // root: with 5 items there, target is 5 and the copy's
                                            // EntryID is read from index 6 and recorded under the
                                            // source hash.
                                            int target = outStore.IPMRootFolder.Items.Count;
                                            string entryid = string.Empty;
                                            try
                                            {
                                                // When the entry ID cannot be read, the item is
                                                // skipped without clearing saveSyncState, so the
                                                // saved sync state will not offer it again.
                                                entryid = syncCollection[i + 1].Item.EntryID;
                                            }
                                            catch
                                            {
                                                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Damaged email found, skipping" , true);
                                                continue;
                                            }
                                            long hash = new Global_Utils.Global_Utils().StringToUniqueInt64(entryid);
                                            try
                                            {
                                                //Since a message can hang out on multiple folders, avoid duplicate copies...
                                                if (firstExport || (!firstExport && !FD.EntryIds.ContainsKey(hash)))
                                                {
                                                    // A PST longer than this byte count is handled as if
                                                    // MAPI had reported MAPI_E_TABLE_TOO_BIG, sending
                                                    // the item to the split path below before any copy
                                                    // is tried.
                                                    if(new FileInfo(OutFile).Length >2044723200)
                                                    {
                                                       throw new Exception("MAPI_E_TABLE_TOO_BIG");
                                                    }
                                                    syncCollection[i + 1].Item.CopyTo(outStore.IPMRootFolder);
                                                    FD.EntryIds.Add(hash, outStore.IPMRootFolder.Items[target + 1].EntryID);
                                                }
                                                else
                                                    continue;
                                            }
                                            catch (Exception ex)
                                            {
                                                // On a size error the current PST is saved, the next
                                                // part is opened, and i-- retries the same item in
                                                // it. Names go from FolderData.DK_ExchData to
                                                // FolderData_Part_1.DK_ExchData, then Part_1 becomes
                                                // Part_2 and so on, and each part joins stores.
                                                if (ex.Message.Contains("MAPI_E_TABLE_TOO_BIG") || ex.Message.Contains("STG_E_SEEKERROR"))
                                                {
                                                    outStore.Save();
                                                    storesSplitCount++;
                                                    
                                                    //in case we reach pst size limit and this is a second pst
                                                    //remove the _part_1 to the newly created filename
                                                    if(OutFile.Contains("Part_"))
                                                        OutFile = OutFile.Replace(string.Format("Part_{0}",(storesSplitCount-1)),string.Format("Part_{0}",storesSplitCount));
                                                    else
                                                       OutFile = OutFile.Replace("FolderData.","FolderData_Part_1.");
                                                    
                                                    outStore = session.Stores.AddPSTStore(OutFile, null, pstName);
                                                    stores.Add(outStore);
                                                    i--;
                                                    continue;
                                                }
                                                else if (ex.Message.Contains("MAPI_E_CORRUPT_STORE"))
                                                {
                                                    // doDelete keeps Working.flg, so even though
                                                    // saveSyncState stays true here, the next run
                                                    // deletes this folder's files and starts over.
                                                    Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(strMsg+"(Error in CopyToPst Msg)",true);
                                                    Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Corrupt store detected (PST), will re-export folder on next backup", true);

                                                    //We should do a full re-export on next backup
                                                    doDelete = true;

                                                    break;
                                                }
                                                else if (ex.Message.Contains("MAPI_E_NOT_FOUND"))
                                                {
                                                    //Happens when user is a store owner and at the same the time deletes a message, skip
                                                    Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("User deleted a message while his mailbox was being exported, Message skipped.", true);
                                                    // Clearing saveSyncState keeps the old sync state, so
                                                    // the skipped item comes up again on the next
                                                    // backup.
                                                    saveSyncState = false;
                                                    continue;
                                                }
                                                else
                                                {
                                                    Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(strMsg+"(Error in CopyToPst Msg)", true);
                                                    Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(ex.Message,true);
                                                    Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Error Detected - Stopping Export of Current Folder (Will Continue Export On Next Backup).", true);

                                                    //if store is corrupt dont do a partial export and save to preserve the same sync state so it can be run again once the problem has been fixed
                                                    saveSyncState = false;
                                                    break;
                                                }

                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Errors raised outside the inner copy handling, such as
                                        // when reading the PST's item count, end up here; only
                                        // MAPI_E_NOT_FOUND lets the loop continue.
                                        if (ex.Message.Contains("MAPI_E_NOT_FOUND"))
                                        {
                                            Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(strMsg + "\r\nUser deleted a message while his mailbox was being exported Or message is damaged -  Message skipped. (will retry on next backup)", true);
                                            Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("ErrorMsg : " + ex.Message, true);
                                            Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(itemType.ToString(), true);
                                            Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(ex.StackTrace, true);

                                            //Happens when user is a store owner and at the same the time deletes a message, skip
                                            saveSyncState = false;
                                            continue;
                                        }
                                        else
                                        {
                                            Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(strMsg + "(General Error)", true);
                                            Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(ex.Message, true);
                                            Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Error Detected - Stopping Export of Current Folder", true);

                                            //if store is corrupt dont do a partial export and save to preserve the same sync state so it can be run again once the problem has been fixed
                                            saveSyncState = false;
                                            break;
                                        }
                                    }

                                    //save the pst after each add or delete
                                    outStore.Save();
                                    // The save and serialize run after each processed item. Items
                                    // that end in continue skip them and are covered by the next
                                    // item's save or by the one after the loop.
                                    FD.Serialize();
                                }
                            }
                        }

                        if (!doDelete)
                        {
                            //delete flag
                            try
                            {
                                // Removing the flag marks the folder as consistent; the flag is
                                // kept only after a corrupt store.
                                File.Delete(flagFile);
                            }
                            catch
                            {
                            }
                        }

                    }

                    //Write data to data file
                    try
                    {
                        // After the folder, the PST is saved and the new sync string stored only
                        // when saveSyncState is still true. Otherwise the old string stays, so the
                        // same changes are offered again on the next run. FD is serialized either
                        // way.
                        if (saveSyncState)
                        {
                            outStore.Save();
                        }


                        FD.Serialize();
                     

                        if (syncCollection != null)
                            if (saveSyncState)
                                FD.ItemsSyncString = syncCollection.SyncData;

                        FD.Serialize();

                        // Each PST opened for this folder is removed from the session's stores,
                        // whether or not it was saved; errors are ignored store by store.
                        foreach (IRDOPstStore outStoreItem in stores)
                        {
                            if (outStoreItem != null)
                            {
                                try
                                {
                                    outStoreItem.Remove();
                                }
                                catch { }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog("Error in closing pst : " + OutFile, true);
                        Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(ex.Message, true);
                    }

                  }

            }
            catch (Exception ex)
            {
                // An uncaught error ends the remaining folders at this level. It does not reach a
                // recursive caller, which goes on with its own folder.
                ExportThread.ReportProgress(ThreadNum, " Error in : " + pstName);
                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(" Error in : " + pstName + " ->OutFile = " + OutFile, true);
                Dk_ExchangeObjects.Dk_ExchangeObjects.WriteToLog(ex.Message, true);
            }

        }

        //status text file - consumed by UI for current running status..
        public void UpdateStatusText(string p)
        {
            // Overwrites the status file with a single line on each call. lock(this) keeps writers
            // on this instance from overlapping, and any write error is ignored.
            lock (this)
            {
                try
                {
                    StreamWriter SW = new StreamWriter(@"c:\program files\brileza\DK_Status.dat", false);
                    SW.WriteLine(p);
                    SW.Close();
                    SW.Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// File.Delete does not treat a missing file as an error, and any other failure is ignored,
        /// leaving the old log in place.
        /// </summary>
        static void DeleteLog()
        {
            try
            {
                System.IO.File.Delete(@"c:\program files\brileza\DK_ExchangeBackupLog.txt");
            }
            catch { }

        }

        /// <summary>
        /// Replaces each character from GetInvalidPathChars, and '/', with replaceChar; the
        /// backslash is not in that set, so directory separators survive.
        /// </summary>
        public string ClearIllegalPathChars(string str, char replaceChar)
        {
            char[] invalidpathchars = System.IO.Path.GetInvalidPathChars();
            foreach (char invalidpathchar in invalidpathchars)
            {

                str = str.Replace(invalidpathchar, replaceChar);
            }
            str = str.Replace('/', replaceChar);
            return str;
        }
        /// <summary>
        /// GetInvalidFileNameChars includes the backslash, so this is applied to a single name,
        /// such as a folder's display name, before it is joined to a path.
        /// </summary>
        public string ClearIllegalFileNameChars(string str, char replaceChar)
        {
            char[] invalidpathchars = System.IO.Path.GetInvalidFileNameChars();
            foreach (char invalidpathchar in invalidpathchars)
            {

                str = str.Replace(invalidpathchar, replaceChar);
            }
            str = str.Replace('/', replaceChar);
            return str;
        }
        #endregion
    }

  
}
