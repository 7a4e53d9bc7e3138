using System;
using System.Security.Cryptography;
using System.Text;

namespace Global_Utils
{
    public class Global_Utils
    {
        //Same number for the same string in every process and run (names export folders and keys FolderData.EntryIds)
        public long StringToUniqueInt64(string str)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(str));
            return BitConverter.ToInt64(hash, 0) & long.MaxValue;
        }
    }
}
