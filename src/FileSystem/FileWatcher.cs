/*
 * Watches a folder tree for newly created files and hands each one to OnFileChanged once the file
 * can be opened exclusively. The FileSystemWatcher callback only enqueues the event into qq; a
 * single worker task started by Watch dequeues events and calls the handlers one at a time, so
 * handlers run off the watcher's callback thread.
 */
using System.IO;

using TORDAFEN.NET.Concurrent;
using TORDAFEN.NET.Logging;
using TORDAFEN.NET.Utils;
using System.Threading.Tasks;

namespace TORDAFEN.NET.FileSystem
{
    public class FileWatcher
    {

        static Logger logger = Logger.GetLogger();
        
        public string Path { get; set; }
        public string Filter { get; set; }

        public event System.Action<FileSystemEventArgs> OnFileChanged;
        FileSystemWatcher fsw = new FileSystemWatcher();
        TsQueue<FileSystemEventArgs> qq = new TsQueue<FileSystemEventArgs>(64);
        
        public FileWatcher()
        {
            Path = string.Empty;
            Filter = "*.*";
        }
        public void Watch()
        {
            // OnFileChanged must have a subscriber and Path must name an existing folder before
            // watching starts.
            Assert.NotNull(OnFileChanged, "OnFileChanged Not Link");
            Assert.IsFalse(Path.empty(), "WatchPath Not Set");
            Assert.IsTrue(Directory.Exists(Path), "Watch Not Exist Folder '{0}'", Path);

            fsw.Path = Path;

            // Only file-name changes are tracked and only Created is subscribed, so renames and
            // content edits raise nothing.
            fsw.NotifyFilter = NotifyFilters.FileName;
            fsw.Filter = Filter;
            fsw.IncludeSubdirectories = true;

            fsw.Created += _FileChanged;
            fsw.Error += _Error;
            fsw.EnableRaisingEvents = true;

            Task.Run(()=>ThreadProc());

        }
        void _Error(object sender, ErrorEventArgs e)
        {
            logger.E("FileWatcher Error {0} {1}", Path, e);
        }
        void _FileChanged(object source, FileSystemEventArgs fse)
        {
            logger.I("Microsoft Watched {0}", fse.FullPath);
            qq.Enqueue(fse);
        }
        void ThreadProc()
        {
            for (; ; ) /* thread interrupt processing */
            {
                try
                {
                    FileSystemEventArgs fse = qq.Dequeue();
                    while (true)
                    {
                        try
                        {
                            // A file removed before it could be handled is dropped with a warning.
                            if (!File.Exists(fse.FullPath))
                            {
                                logger.W("File was deleted in watching,{0}", fse.FullPath);
                                break;
                            }
                            if (FileUtils.IsFileLocked(new FileInfo(fse.FullPath)))
                            {
                                // A file still held open is retried after a short wait until it is
                                // free or gone, holding up the events queued behind it.
                                LockUtils.Wait100(1);
                                continue;
                            }
                            
                            DelegateUtils.Invoke(OnFileChanged, fse);
                            break;
                        }
                        catch (System.Exception e)
                        {
                            // A failing handler or file check drops this event; later ones go on.
                            logger.E(e);
                            break;
                        }
                    }
                }
                catch (System.Threading.ThreadInterruptedException e)
                {
                    // An interrupt ends the worker loop; other exceptions are logged and the loop
                    // continues.
                    logger.I("FileWatcher {0}", e.Message);
                    break;
                }
                catch (System.Exception e)
                {
                    logger.E(e);
                }
            }
        }
    }
}
