/*
 * Static file-system helpers: most wrap System.IO.Path calls, while the search, delete,
 * folder-creation and lock-test methods add their own handling of missing paths and errors,
 * logging failures through the shared logger.
 */
using System;
using System.IO;

using TORDAFEN.NET.Logging;

namespace TORDAFEN.NET.FileSystem
{
    public static class FileUtils
    {
        static Logger logger = Logger.GetLogger();

        public static string[] GetFiles(String folder, String pattern, bool includeSubFolder)
        {
            // A missing folder yields an empty array instead of the DirectoryNotFoundException
            // that Directory.GetFiles would throw.
            if (!Directory.Exists(folder))
                return new string[0];

            SearchOption option = (includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            return Directory.GetFiles(folder, pattern, option);
        }
        public static FileInfo[] GetFileInfos(String folder, String pattern, bool includeSubFolder)
        {
            if (!Directory.Exists(folder))
                return new FileInfo[0];

            DirectoryInfo di = new DirectoryInfo(folder);
            SearchOption option = (includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            return di.GetFiles(pattern, option);
        }
        public static bool DeleteFileIfExist(String path)
        {
            try
            {
                // Returns true when the path was deleted or did not exist at all; false only when
                // deletion threw, after logging.
                if (File.Exists(path))
                {
                    File.Delete(path);
                    return true;
                }
                if (Directory.Exists(path))
                {
                    // Recursive: the folder is removed with all its contents.
                    Directory.Delete(path, true);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.E(e);
            }
            return false;
        }
        public static string ChgExtension(string path, string extension)
        {
            return Path.ChangeExtension(path, extension);
        }
        public static string GetFolderName(string path)
        {
            return Path.GetDirectoryName(path);  //GetDirectoryName
        }
        public static string[] GetFolders(string rootFolder, bool includeSubFolder)
        {
            if (!Directory.Exists(rootFolder))
                return new string[0];

            SearchOption option = (includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            // The "*" pattern returns every subfolder name, nested ones too when includeSubFolder
            // is true.
            return Directory.GetDirectories(rootFolder, "*", option);
        }
        public static void CreateFolder(string path, bool file)
        {
            string folder = (file ? FileUtils.GetFolderName(path) : path);
            // GetDirectoryName gives "" for a bare file name, so CreateFolder("a.txt", true) does
            // nothing, while CreateFolder("log/a.txt", true) creates "log".
            if (folder.Length < 1)
                return;
            if (Directory.Exists(folder))
                return;
            Directory.CreateDirectory(folder);
        }
        public static string GetExtension(string path)
        {
            return Path.GetExtension(path);
        }
        public static string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }
        public static string GetFileNameWithoutExtension(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }
        public static string GetFullPath(string path)
        {
            return Path.GetFullPath(path);
        }
        public static string GetPathRoot(string path)
        {
            return Path.GetPathRoot(path);
        }
        public static string GetRandomFileName()
        {
            return Path.GetRandomFileName();
        }
        public static string GetTempFileName()
        {
            // Path.GetTempFileName also creates an empty file with that name on disk.
            return Path.GetTempFileName();    //GetTempFileName
        }
        public static bool IsFolder(String path)
        {
            // File.GetAttributes throws when the path does not exist, so call this only on
            // existing paths.
            return (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory;
        }
        public static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;
            try
            {
                // An exclusive read-write open fails while any other handle is open; only
                // IOException counts as locked, so an access-denied error propagates.
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                // The probe handle is closed at once so the check itself leaves the file unlocked.
                if (stream != null)
                    stream.Close();
            }
            //file is not locked
            return false;
        }
        public static FileStream OpenRead(string path, int bufsize)
        {
            // FileShare.ReadWrite lets other processes keep writing while this stream reads; the
            // caller owns the stream and must dispose it.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufsize);
        }

    }
}
