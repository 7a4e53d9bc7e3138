// Stand-in for the Redemption mail library and the Exchange server it reaches; not the real library.
// The server is the folder that EXCHANGE_STANDIN_DIR names: AddressBook.txt (DisplayType<TAB>Address a line),
// a folder per mailbox address and "Public Folders"; each folder below is a mail folder and each file a message.
// Archive (PST) stores are XML files that keep each message's name and text.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Collections.Generic;

namespace Redemption
{
    public enum rdoSyncItemKind { sykNew, sykChange, sykDelete }

    public class RDOSession
    {
        string root;
        int localeID, codePageID;
        List<RDOStore> stores = new List<RDOStore>();

        public string ExchangeMailboxServerName { get; private set; }
        public RDOStores Stores { get { return new RDOStores(this, stores); } }

        internal string Root
        {
            get
            {
                if (root == null)
                    throw new Exception("The session is not logged on");
                return root;
            }
        }

        /// <summary>
        /// These values are only stored and nothing reads them, unlike Redemption, where they set
        /// the locale and code page used by the session.
        /// </summary>
        public void SetLocaleIDs(int LocaleID, int CodePageID)
        {
            localeID = LocaleID;
            codePageID = CodePageID;
        }

        //Sign-in is not rebuilt: any account name is taken
        public void LogonExchangeMailbox(string userName, string serverName)
        {
            string dir = Environment.GetEnvironmentVariable("EXCHANGE_STANDIN_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                throw new Exception("Logon to Exchange server " + serverName + " failed: EXCHANGE_STANDIN_DIR names no server folder");
            root = dir;
            ExchangeMailboxServerName = serverName;
        }

        public void Logoff()
        {
            root = null;
        }

        public RDOAddressBook AddressBook
        {
            get
            {
                List<RDOAddressEntry> entries = new List<RDOAddressEntry>();
                foreach (string line in File.ReadAllLines(Path.Join(Root, "AddressBook.txt")))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length == 2)
                        entries.Add(new RDOAddressEntry { DisplayType = int.Parse(parts[0]), Address = parts[1] });
                }
                return new RDOAddressBook { DefaultAddressList = new RDOAddressList { AddressEntries = entries } };
            }
        }

        public RDOStore GetSharedMailbox(string address)
        {
            string dir = Path.Join(Root, address);
            if (!Directory.Exists(dir))
                throw new Exception("MAPI_E_NOT_FOUND: no mailbox " + address);
            return new RDOStore { Session = this, IPMRootFolder = new RDOFolder2(this, dir) };
        }

        public RDOStore GetSharedMailBoxEx(string address, int flags, int reserved)
        {
            // The flags and reserved arguments are ignored here, unlike Redemption, which uses the
            // flags when it opens the shared mailbox.
            return GetSharedMailbox(address);
        }

        //A missing folder is there and empty
        public RDOFolder GetFolderFromPath(string path)
        {
            return new RDOFolder2(this, Path.Join(Root, path.TrimStart('\\')));
        }
    }

    public class RDOAddressBook
    {
        public RDOAddressList DefaultAddressList { get; internal set; }
    }

    public class RDOAddressList
    {
        public List<RDOAddressEntry> AddressEntries { get; internal set; }
    }

    public class RDOAddressEntry
    {
        public int DisplayType { get; internal set; }
        public string Address { get; internal set; }
    }

    //RDO collections are 1-based
    public class RDOCollection<T>
    {
        internal List<T> List;
        public int Count { get { return List.Count; } }
        public T this[int index] { get { return List[index - 1]; } }
    }

    public class RDOFolders : RDOCollection<RDOFolder> { }
    public class RDOItems : RDOCollection<RDOMail> { }

    public class RDOSyncMessagesCollection : RDOCollection<RDOSyncMessageItem>
    {
        //The state to pass to the next SyncItems
        public string SyncData { get; internal set; }
    }

    public class RDOSyncMessageItem
    {
        public rdoSyncItemKind Kind { get; internal set; }
        public string EntryID { get; internal set; }
        public RDOMail Item { get; internal set; }
    }

    public class RDOStore
    {
        public RDOSession Session { get; internal set; }
        public RDOFolder IPMRootFolder { get; internal set; }
    }

    public interface IRDOPstStore
    {
        RDOFolder IPMRootFolder { get; }
        void Save();
        void Remove();
        RDOMail GetMessageFromID(string entryID);
    }

    public class RDOStores
    {
        RDOSession session;
        List<RDOStore> stores;

        internal RDOStores(RDOSession session, List<RDOStore> stores)
        {
            this.session = session;
            this.stores = stores;
        }

        //Creates the archive file at once, or opens an existing one with all it holds
        public IRDOPstStore AddPSTStore(string path, object format, string displayName)
        {
            RDOPstStore store = new RDOPstStore(path, stores) { Session = session };
            store.IPMRootFolder = new RDOFolder { Name = displayName, Store = store };
            if (File.Exists(path))
                store.Read(XElement.Load(path), store.IPMRootFolder);
            else
                store.Save();
            stores.Add(store);
            return store;
        }
    }

    //An archive store: every change is written to its file before the call returns
    class RDOPstStore : RDOStore, IRDOPstStore
    {
        string path;
        List<RDOStore> sessionStores;

        internal RDOPstStore(string path, List<RDOStore> sessionStores)
        {
            this.path = path;
            this.sessionStores = sessionStores;
        }

        public void Save()
        {
            ToXml(IPMRootFolder).Save(path);
        }

        public void Remove()
        {
            sessionStores.Remove(this);
        }

        public RDOMail GetMessageFromID(string entryID)
        {
            return IPMRootFolder.Mails.Find(m => m.EntryID == entryID);
        }

        internal void Read(XElement element, RDOFolder folder)
        {
            foreach (XElement message in element.Elements("Message"))
                folder.Mails.Add(new RDOMail { Parent = folder, EntryID = (string)message.Attribute("EntryID"), Name = (string)message.Attribute("Name"), Body = message.Value });
            foreach (XElement sub in element.Elements("Folder"))
            {
                RDOFolder subFolder = new RDOFolder { Name = (string)sub.Attribute("Name"), Store = this };
                Read(sub, subFolder);
                folder.SubFolders.Add(subFolder);
            }
        }

        static XElement ToXml(RDOFolder folder)
        {
            return new XElement("Folder", new XAttribute("Name", folder.Name),
                folder.Mails.Select(m => new XElement("Message", new XAttribute("EntryID", m.EntryID), new XAttribute("Name", m.Name), m.Body)),
                folder.SubFolders.Select(ToXml));
        }
    }

    //A server folder (Dir set, read from disk on each call) or a folder of an archive (Store set)
    public class RDOFolder
    {
        internal string Dir;
        internal RDOSession Session;
        internal RDOPstStore Store;
        internal List<RDOFolder> SubFolders = new List<RDOFolder>();
        internal List<RDOMail> Mails = new List<RDOMail>();

        public string Name { get; internal set; }

        public RDOFolders Folders
        {
            get
            {
                if (Dir == null)
                    return new RDOFolders { List = SubFolders };
                List<RDOFolder> folders = new List<RDOFolder>();
                if (Directory.Exists(Dir))
                    foreach (string dir in Directory.GetDirectories(Dir).OrderBy(d => d, StringComparer.Ordinal))
                        folders.Add(new RDOFolder2(Session, dir));
                return new RDOFolders { List = folders };
            }
        }

        public RDOItems Items
        {
            get
            {
                if (Dir == null)
                    return new RDOItems { List = Mails };
                List<RDOMail> mails = new List<RDOMail>();
                if (Directory.Exists(Dir))
                    foreach (string file in Directory.GetFiles(Dir).OrderBy(f => f, StringComparer.Ordinal))
                        mails.Add(new RDOMail
                        {
                            EntryID = Convert.ToHexString(Encoding.UTF8.GetBytes(Path.GetRelativePath(Session.Root, file))),
                            Name = Path.GetFileName(file),
                            Body = File.ReadAllText(file),
                            Stamp = File.GetLastWriteTimeUtc(file).Ticks.ToString()
                        });
                return new RDOItems { List = mails };
            }
        }

        //Copies the whole folder with its messages and subfolders
        public void CopyTo(RDOFolder target)
        {
            target.SubFolders.Add(CopyInto(target.Store));
            target.Store.Save();
        }

        RDOFolder CopyInto(RDOPstStore store)
        {
            RDOFolder copy = new RDOFolder { Name = Name, Store = store };
            foreach (RDOMail mail in Items.List)
                copy.Mails.Add(mail.CopyInto(copy));
            foreach (RDOFolder sub in Folders.List)
                copy.SubFolders.Add(sub.CopyInto(store));
            return copy;
        }
    }

    public class RDOFolder2 : RDOFolder
    {
        internal RDOFolder2(RDOSession session, string dir)
        {
            Session = session;
            Dir = dir;
            Name = Path.GetFileName(dir);
        }

        public RDOExchangeSynchronizer ExchangeSynchronizer { get { return new RDOExchangeSynchronizer { Folder = this }; } }
    }

    public class RDOExchangeSynchronizer
    {
        internal RDOFolder Folder;

        //SyncData is "EntryID:stamp" a message, joined by ';'. Empty syncData gives every message as new
        public RDOSyncMessagesCollection SyncItems(string syncData)
        {
            Dictionary<string, string> known = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(syncData))
                foreach (string pair in syncData.Split(';'))
                    known[pair.Split(':')[0]] = pair.Split(':')[1];

            List<RDOSyncMessageItem> changes = new List<RDOSyncMessageItem>();
            List<string> state = new List<string>();
            foreach (RDOMail mail in Folder.Items.List)
            {
                string stamp;
                if (!known.TryGetValue(mail.EntryID, out stamp))
                    changes.Add(new RDOSyncMessageItem { Kind = rdoSyncItemKind.sykNew, EntryID = mail.EntryID, Item = mail });
                else if (stamp != mail.Stamp)
                    changes.Add(new RDOSyncMessageItem { Kind = rdoSyncItemKind.sykChange, EntryID = mail.EntryID, Item = mail });
                known.Remove(mail.EntryID);
                state.Add(mail.EntryID + ":" + mail.Stamp);
            }
            foreach (string gone in known.Keys)
                changes.Add(new RDOSyncMessageItem { Kind = rdoSyncItemKind.sykDelete, EntryID = gone });
            return new RDOSyncMessagesCollection { List = changes, SyncData = string.Join(";", state) };
        }
    }

    public class RDOMail
    {
        internal RDOFolder Parent;
        internal string Name;
        internal string Body;
        internal string Stamp;

        public string EntryID { get; internal set; }
        /// <summary>
        /// A plain property in this stub: nothing stores it or writes it to the archive file,
        /// unlike Redemption, which maps it to the message's expiry property.
        /// </summary>
        public DateTime ExpiryTime { get; set; }

        public void CopyTo(RDOFolder target)
        {
            target.Mails.Add(CopyInto(target));
            target.Store.Save();
        }

        internal RDOMail CopyInto(RDOFolder target)
        {
            return new RDOMail { Parent = target, EntryID = Guid.NewGuid().ToString("N").ToUpperInvariant(), Name = Name, Body = Body };
        }

        /// <summary>
        /// deleteFlags is ignored and the message is always removed from its archive folder at
        /// once, unlike Redemption, where the flags choose between a soft delete, a hard delete and
        /// a move to Deleted Items.
        /// </summary>
        public void Delete(int deleteFlags)
        {
            Parent.Mails.Remove(this);
            Parent.Store.Save();
        }
    }
}
