using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;

namespace Dk_ExchangeObjects
{
    public class Dk_ExchangeObjects
    {
        //The log file that Dk_ExchangeExported.DeleteLog clears when a backup starts
        const string LogFile = @"c:\program files\brileza\DK_ExchangeBackupLog.txt";
        static object logLock = new object();

        //Several worker threads write at once; a failed write is ignored
        public static void WriteToLog(string text, bool isError)
        {
            lock (logLock)
            {
                try
                {
                    File.AppendAllText(LogFile, string.Format("{0} {1}{2}{3}", DateTime.Now, isError ? "ERROR: " : "", text, Environment.NewLine));
                }
                catch { }
            }
        }

        //The record kept beside each exported folder
        public class FolderData
        {
            public string DataFullName { get; }
            public string FolderName { get; set; }
            public string ItemsSyncString { get; set; }
            //hash of a source item's entry id -> entry id of its copy in the archive
            public Dictionary<long, string> EntryIds { get; set; }

            public FolderData(string path)
            {
                DataFullName = path + ".dat";
                FolderName = String.Empty;
                ItemsSyncString = String.Empty;
                EntryIds = new Dictionary<long, string>();
            }

            public void Serialize()
            {
                File.WriteAllText(DataFullName, JsonSerializer.Serialize(new { FolderName, ItemsSyncString, EntryIds }));
            }

            //False when the file is missing or unreadable
            public bool Deserialize()
            {
                try
                {
                    Dictionary<string, JsonElement> data = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(DataFullName));
                    string folderName = data["FolderName"].GetString();
                    string itemsSyncString = data["ItemsSyncString"].GetString();
                    Dictionary<long, string> entryIds = data["EntryIds"].Deserialize<Dictionary<long, string>>();
                    FolderName = folderName;
                    ItemsSyncString = itemsSyncString;
                    EntryIds = entryIds;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
