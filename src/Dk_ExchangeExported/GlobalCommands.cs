/*
 * Thin wrappers over System.IO calls. The create, list and move commands catch any exception and
 * answer false, while the two deletes swallow the exception and then answer from whether the path
 * is still there afterwards.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace GlobalParameters
{
    //File system commands, failures are reported by the result and never thrown
    public class GlobalCommands
    {
        public bool CreateNewDir(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool CheckFileOrDirExists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        //True when the file is gone
        public bool DeleteLongFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch { }
            // A path that never existed also gives true, because only its absence after the call
            // is checked.
            return !File.Exists(path);
        }

        //Removes the folder only when it is empty
        public bool DeleteLongDirectory(string path)
        {
            try
            {
                // With recursive false, Directory.Delete throws on a folder that still holds files
                // or subfolders; that exception is swallowed, so the folder stays and the method
                // answers false.
                Directory.Delete(path, false);
            }
            catch { }
            return !Directory.Exists(path);
        }

        public bool GetFilesAndDirs(string path, out List<string> files, out List<string> dirs, bool recursive)
        {
            // The lists are created before the try, so a failed listing still hands back empty
            // lists, never null, next to the false result.
            files = new List<string>();
            dirs = new List<string>();
            try
            {
                SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                files.AddRange(Directory.GetFiles(path, "*", option));
                dirs.AddRange(Directory.GetDirectories(path, "*", option));
                return true;
            }
            catch
            {
                return false;
            }
        }

        //Creates the target's folder before moving the file
        public bool MoveWithCreateDir(string source, string target, bool overwrite)
        {
            try
            {
                // GetFullPath comes first so that a bare name such as "moved.txt" yields the
                // working folder; GetDirectoryName alone would give an empty string, which
                // CreateDirectory rejects.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                File.Move(source, target, overwrite);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
