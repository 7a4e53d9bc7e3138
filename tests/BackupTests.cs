/*
 * Runs whole backups through the exporter against a mail server laid out as folders and files,
 * then reads the archive XML left in each export folder to check which messages it holds after
 * new, deleted and re-flagged messages. Further tests cover the Settings round trip and its
 * defaults on bad input, the fixed folder-name hash, FolderData reading, and the failure results
 * of GlobalCommands.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using Xunit;
using DK_ExchangeBackup;
using GlobalParameters;
using Dk_ExchangeObjects;

//The engine and Settings use the working folder and static state: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    //Each test runs in its own working folder against a server folder for the Redemption stand-in
    public class BackupTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh temp folder and a
        /// fresh server, and Dispose removes both.
        /// </summary>
        string dir = Directory.CreateTempSubdirectory("backup").FullName;
        string server;

        public BackupTests()
        {
            // Relative paths such as "Exports" and the settings file resolve against this folder.
            Directory.SetCurrentDirectory(dir);
            server = Path.Combine(dir, "server");
            Directory.CreateDirectory(server);
            // Three mailboxes with display type 0 and one entry with type 1. The first test
            // expects only the three type-0 addresses in MailBoxesFound.txt.
            File.WriteAllText(Path.Combine(server, "AddressBook.txt"), "0\tRecipients-ann\n0\tRecipients-ben\n0\tRecipients-cat\n1\tRecipients-Everyone\n");
            Message("Recipients-ann/Inbox/a1.txt");
            Message("Recipients-ann/Inbox/a2.txt");
            Message("Recipients-ann/Inbox/Projects/p1.txt");
            Message("Recipients-ben/Inbox/b1.txt");
            Message("Recipients-ben/Inbox/Old/o1.txt");
            Message("Recipients-cat/Inbox/c1.txt");
            Message("Public Folders/News/n1.txt");
            // Recipients-cat is still found and listed, but it is excluded from export.
            File.WriteAllText("ExcludedMailBoxes.txt", "Recipients-cat\n");
            // This is set last so that logon finds a complete server. The failed-logon test clears
            // it again.
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_DIR", server);
        }

        public void Dispose()
        {
            // The working folder is left before it is deleted, because Windows will not delete a
            // process's current directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(dir, true);
        }

        void Message(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(server, path)));
            File.WriteAllText(Path.Combine(server, path), "text of " + path);
        }

        /// <summary>
        /// StopExport is set before the run starts. The result tells whether onExportCompleted
        /// fired by the time doExchangeBackup returned.
        /// </summary>
        static bool Backup(bool stop = false)
        {
            Dk_ExchangeExported.Dk_ExchangeExported exporter = new Dk_ExchangeExported.Dk_ExchangeExported();
            bool completed = false;
            exporter.onExportCompleted += () => completed = true;
            exporter.StopExport = stop;
            exporter.doExchangeBackup("Exports", "administrator", 1037, 1255, 2, WaitForExit: true);
            return completed;
        }

        //Export folder of a mailbox folder path, e.g. "Recipients-ann", "Inbox", "Projects"
        static string Folder(string mailbox, params string[] folders)
        {
            // The mailbox name is kept as it is, and each folder name becomes its hash. For
            // example, ("Recipients-ann", "Inbox") gives
            // "Exports\Recipients-ann\5581639977623520148", the hash checked in the hash test.
            return "Exports\\" + mailbox + string.Concat(folders.Select(f => "\\" + new Global_Utils.Global_Utils().StringToUniqueInt64(f)));
        }

        static List<XElement> Archive(string folder)
        {
            // The root element's Message children are the copies in the exported folder, in the
            // order they were added.
            return XDocument.Load(folder + "\\FolderData.DK_ExchData").Root.Elements("Message").ToList();
        }

        static string[] Names(string folder)
        {
            return Archive(folder).Select(m => (string)m.Attribute("Name")).ToArray();
        }

        [Fact]
        public void FirstBackupExportsEachFolderOfTheMailboxesAndThePublicFolders()
        {
            Assert.True(Backup());

            // The file sits at a fixed absolute path. It lists the excluded cat mailbox but not
            // the type-1 entry.
            Assert.Equal(new[] { "Recipients-ann", "Recipients-ben", "Recipients-cat" }, File.ReadAllLines(@"c:\program files\brileza\MailBoxesFound.txt"));
            Assert.Equal(new[] { "a1.txt", "a2.txt" }, Names(Folder("Recipients-ann", "Inbox")));
            Assert.Equal(new[] { "p1.txt" }, Names(Folder("Recipients-ann", "Inbox", "Projects")));
            Assert.Equal(new[] { "b1.txt" }, Names(Folder("Recipients-ben", "Inbox")));
            Assert.Equal(new[] { "o1.txt" }, Names(Folder("Recipients-ben", "Inbox", "Old")));
            Assert.Equal(new[] { "n1.txt" }, Names(Folder("Public Folders", "News")));
            // Index 1 is a2, because server messages are listed in ordinal file-name order.
            Assert.Equal("text of Recipients-ann/Inbox/a2.txt", Archive(Folder("Recipients-ann", "Inbox"))[1].Value);
            Assert.Empty(Directory.GetFileSystemEntries(".", "Exports*Recipients-cat*"));
        }

        [Fact]
        public void SecondBackupAddsNewMessagesAndRemovesDeletedOnes()
        {
            Assert.True(Backup());
            Message("Recipients-ann/Inbox/a3.txt");
            Message("Public Folders/News/n2.txt");
            // a1 now disappears from the folder listing, so the next sync reports it as deleted.
            File.Delete(Path.Combine(server, "Recipients-ann/Inbox/a1.txt"));

            Assert.True(Backup());

            // a3 is appended after the existing a2 copy, and a1's copy is gone.
            Assert.Equal(new[] { "a2.txt", "a3.txt" }, Names(Folder("Recipients-ann", "Inbox")));
            Assert.Equal(new[] { "p1.txt" }, Names(Folder("Recipients-ann", "Inbox", "Projects")));
            Assert.Equal(new[] { "b1.txt" }, Names(Folder("Recipients-ben", "Inbox")));
            Assert.Equal(new[] { "n1.txt", "n2.txt" }, Names(Folder("Public Folders", "News")));

            //a copy already gone from the archive doesn't stop the deletes after it
            string inbox = Folder("Recipients-ann", "Inbox") + "\\FolderData.DK_ExchData";
            XDocument archive = XDocument.Load(inbox);
            // The a2 copy is removed straight from the archive, so the next backup's delete for a2
            // finds no copy to remove.
            archive.Root.Element("Message").Remove();
            archive.Save(inbox);
            File.Delete(Path.Combine(server, "Recipients-ann/Inbox/a2.txt"));
            File.Delete(Path.Combine(server, "Recipients-ann/Inbox/a3.txt"));
            Message("Recipients-ann/Inbox/a4.txt");

            Assert.True(Backup());

            // Both a2 and a3 are gone from the server, and a4 is new; only a4 remaining shows that
            // the delete for a3 still ran.
            Assert.Equal(new[] { "a4.txt" }, Names(Folder("Recipients-ann", "Inbox")));
        }

        [Fact]
        public void WorkingFlagLeftInAFolderMakesTheNextBackupExportItAgain()
        {
            Assert.True(Backup());
            string old = Folder("Recipients-ben", "Inbox", "Old");
            string copyId = (string)Archive(old)[0].Attribute("EntryID");
            string inboxId = (string)Archive(Folder("Recipients-ben", "Inbox"))[0].Attribute("EntryID");
            // An empty flag file inside ben's exported Old folder.
            File.WriteAllText(old + "\\Working.flg", "");

            Assert.True(Backup());

            Assert.Equal(new[] { "o1.txt" }, Names(old));
            // Every copy gets a new GUID entry id. A changed id therefore shows that Old was
            // copied again, while Inbox's unchanged id shows it was left alone.
            Assert.NotEqual(copyId, (string)Archive(old)[0].Attribute("EntryID"));
            Assert.Equal(inboxId, (string)Archive(Folder("Recipients-ben", "Inbox"))[0].Attribute("EntryID"));
            Assert.False(File.Exists(old + "\\Working.flg"));
        }

        [Fact]
        public void StoppedBackupExportsNothingAndStillCompletes()
        {
            // Even a stopped run raises the completion event. No FolderData file appears anywhere
            // under the working folder.
            Assert.True(Backup(stop: true));

            Assert.Empty(Directory.GetFiles(".", "*FolderData*", SearchOption.AllDirectories));
        }

        [Fact]
        public void FailedLogonIsLoggedAndTheBackupStillCompletes()
        {
            // Without the variable, LogonExchangeMailbox throws. The test expects that message in
            // the log and no exported folder.
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_DIR", null);

            Assert.True(Backup());

            Assert.Contains("EXCHANGE_STANDIN_DIR", File.ReadAllText(@"c:\program files\brileza\DK_ExchangeBackupLog.txt"));
            Assert.Empty(Directory.GetFiles(".", "*FolderData*", SearchOption.AllDirectories));
        }

        [Fact]
        public void SettingsSaveAndLoadBackEveryValue()
        {
            // Each property gets a value other than its default, so a value that is not saved or
            // not loaded shows up as a mismatch.
            Settings saved = new Settings { LocaleID = 1033, CodePageID = 1252, LogonUserName = "backup", MainExportDir = "Backups", AdminPassword = "secret", NumOfThreads = 2 };
            Assert.True(saved.SaveSettings());

            Settings loaded = new Settings();
            Assert.True(loaded.LoadSettings());

            Assert.Equal(new object[] { 1033, 1252, "backup", "Backups", "secret", 2 }, new object[] { loaded.LocaleID, loaded.CodePageID, loaded.LogonUserName, loaded.MainExportDir, loaded.AdminPassword, loaded.NumOfThreads });
        }

        [Fact]
        public void SettingsMissingOrMalformedFileReturnsFalseAndKeepsTheDefaults()
        {
            Settings missing = new Settings();
            // A fresh working folder has no settings file, so loading fails and LocaleID keeps its
            // default of 1037.
            Assert.False(missing.LoadSettings());
            Assert.Equal(1037, missing.LocaleID);

            Assert.True(new Settings().SaveSettings());
            // The file is found by name at any depth under the working folder; exactly one must
            // exist.
            string file = Directory.GetFiles(".", "*DK_ExchangeBackup.dat", SearchOption.AllDirectories).Single();
            // The XML is cut inside CodePageID after LocaleID 1 has been read. The test then
            // expects every default, 1037 included, so a partial read must not leave values
            // behind.
            File.WriteAllText(file, "<?xml version=\"1.0\"?><Settings><LocaleID>1</LocaleID><CodePageID>");
            Settings malformed = new Settings();
            Assert.False(malformed.LoadSettings());
            Assert.Equal(new object[] { 1037, 1255, "administrator", @"C:\BrilezaExchangeExports", 4 }, new object[] { malformed.LocaleID, malformed.CodePageID, malformed.LogonUserName, malformed.MainExportDir, malformed.NumOfThreads });
        }

        [Fact]
        public void FolderHashIsFixedAcrossRunsAndDiffersPerName()
        {
            Global_Utils.Global_Utils utils = new Global_Utils.Global_Utils();
            // A pinned value. Folder builds every export path from this hash, so any change to the
            // hashing moves them all.
            Assert.Equal(5581639977623520148, utils.StringToUniqueInt64("Inbox"));
            // A trailing space changes the number, so names are hashed exactly, without trimming.
            Assert.NotEqual(utils.StringToUniqueInt64("Inbox"), utils.StringToUniqueInt64("Inbox "));
        }

        [Fact]
        public void UnreadableFolderDataIsReportedAndLeavesTheRecordEmpty()
        {
            // The record reads "Inbox.dat" in the working folder, which does not exist yet.
            Dk_ExchangeObjects.Dk_ExchangeObjects.FolderData missing = new Dk_ExchangeObjects.Dk_ExchangeObjects.FolderData("Inbox");
            Assert.False(missing.Deserialize());

            // The JSON is cut inside EntryIds. Deserialize assigns the fields only after all three
            // parts are read, so the constructor's empty values stay.
            File.WriteAllText(missing.DataFullName, "{\"FolderName\":\"Inbox\",\"ItemsSyncString\":\"state\",\"EntryIds\":{\"x\":");
            Dk_ExchangeObjects.Dk_ExchangeObjects.FolderData truncated = new Dk_ExchangeObjects.Dk_ExchangeObjects.FolderData("Inbox");
            Assert.False(truncated.Deserialize());
            Assert.Equal(String.Empty, truncated.ItemsSyncString);
            Assert.Empty(truncated.EntryIds);
        }

        [Fact]
        public void FileCommandsReportFailureByResultAndKeepAFolderThatIsNotEmpty()
        {
            GlobalCommands gb = new GlobalCommands();
            Directory.CreateDirectory("full");
            File.WriteAllText(Path.Combine("full", "waiting.txt"), "");
            Directory.CreateDirectory("empty");

            // The folder still holds a file, so it stays and the file survives. The empty folder
            // beside it is removed.
            Assert.False(gb.DeleteLongDirectory("full"));
            Assert.True(File.Exists(Path.Combine("full", "waiting.txt")));
            Assert.True(gb.DeleteLongDirectory("empty"));
            // The source does not exist, so the move answers false instead of throwing.
            Assert.False(gb.MoveWithCreateDir("nothing.txt", "moved.txt", false));
        }
    }
}
