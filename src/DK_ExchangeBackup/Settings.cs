/*
 * Holds backup configuration values with built-in defaults and keeps them in a single XML file at
 * a fixed path. SaveSettings writes the public read/write properties of the current instance to
 * that file, and LoadSettings reads them back into the same instance. Both methods report any
 * failure as false instead of throwing.
 */
using System;
using System.Security;
using System.DirectoryServices;

namespace DK_ExchangeBackup
{
    class PrincipalContext
    {
        public PrincipalContext()
        {
        }
    }

    [Serializable()]
    public class Settings
    {
        int _LocaleID = 1037;
        int _CodePageID = 1255;
        string _LogonUserName = "administrator";
        string _MainExportDir = @"C:\BrilezaExchangeExports";
        string _AdminPassword = string.Empty;
        /// <summary>
        /// Used only as the file location; as a private field, XmlSerializer does not write it to
        /// the file.
        /// </summary>
        string DefaultConfigFile = @"C:\Program Files\Brileza\DK_ExchangeBackup.dat";
        int _NumOfThreads = 4;

        public int LocaleID { get { return _LocaleID; } set { _LocaleID = value; } }
        public int CodePageID { get { return _CodePageID; } set { _CodePageID = value; } }
        public string LogonUserName { get { return _LogonUserName; } set { _LogonUserName = value; } }
        public string MainExportDir { get { return _MainExportDir; } set { _MainExportDir = value; } }
        public string AdminPassword { get { return _AdminPassword; } set { _AdminPassword = value; } }
        public int NumOfThreads { get { return _NumOfThreads; } set { _NumOfThreads = value; } }


        public bool LoadSettings()
        {
            try
            {
                if (System.IO.File.Exists(DefaultConfigFile))
                {
                    using (System.IO.FileStream FS = new System.IO.FileStream(DefaultConfigFile, System.IO.FileMode.Open))
                    {
                        System.Xml.Serialization.XmlSerializer XS = new System.Xml.Serialization.XmlSerializer(typeof(Settings));
                        // The serializer builds a fresh Settings from its field defaults, so any
                        // element missing from the file keeps the default shown above.
                        Settings obj = (Settings)XS.Deserialize(FS);
                        // Fields are copied only after Deserialize succeeds, so a bad file leaves
                        // this instance unchanged and the method returns false.
                        _LocaleID = obj.LocaleID;
                        _CodePageID = obj.CodePageID;
                        _LogonUserName = obj.LogonUserName;
                        MainExportDir = obj.MainExportDir;
                        _NumOfThreads = obj.NumOfThreads;
                        // The private field can be read here because obj is the same class; the
                        // serializer filled it through the AdminPassword property.
                        _AdminPassword = obj._AdminPassword;
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool SaveSettings()
        {
            try
            {
                // Creates the parent folder first, because the FileStream below cannot create
                // missing directories.
                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(DefaultConfigFile))))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(DefaultConfigFile)));
                }

                // FileMode.Create truncates any existing file, so a successful save replaces
                // earlier contents.
                using (System.IO.FileStream FS = new System.IO.FileStream(DefaultConfigFile, System.IO.FileMode.Create))
                {
                    System.Xml.Serialization.XmlSerializer XS = new System.Xml.Serialization.XmlSerializer(typeof(Settings));
                    XS.Serialize(FS, this);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

    }
}
