using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GarlaTia
{
    /// <summary>
    /// Items for .txt files and .txt.lnk shortcuts in one folder, kept in step with a
    /// FileSystemWatcher. Callbacks and default lookups hand out clones, so callers cannot change
    /// stored items.
    /// </summary>
    public class FileItemList
    {
        /// <summary>
        /// This pattern is wider than the two accepted endings, so each name it returns is checked
        /// again below.
        /// </summary>
        public const string kTextFileWatchPath = "*.txt.???";
        /// <summary>
        /// The id and name of the Pickup Zone's entry in the list devices see. No item has this id,
        /// as item ids are numbers.
        /// </summary>
        public const string kPickupZoneFileId = "PickupZone";
        public const string kPickupZoneFileName = "Pickup Zone";

        /// <summary>
        /// The watcher changes the list on its own thread while others read it, so each use of the
        /// list holds its lock.
        /// </summary>
        private List<FileItem> fileItems = new List<FileItem>();
        private DirectoryInfo fileDir;
        private FileSystemWatcher fileSystemWatcher;
        private int nextFileCounter;
        /// <summary>
        /// The last ID number issued, not the current item count. Removals never lower it. For
        /// example, after files 1 to 3 are added and file 2 is deleted, it is still 3.
        /// </summary>
        public int anonymousFileNumber
        {
            get
            {
                return nextFileCounter;
            }
        }

        public int GetLength()
        {
            if (fileItems != null)
            {
                return fileItems.Count;
            }
            else
            {
                return 0;
            }
        }

        public FileItem.FileItemCallback FileItemCallbackCreated;
        public FileItem.FileItemCallback FileItemCallbackChanged;
        public FileItem.FileItemCallback FileItemCallbackRemoved;

        public FileItemList(string inFileDir)
        {
            InitFileList(inFileDir);

            // Created after InitFileList, which ensures the folder exists; the FileSystemWatcher
            // constructor throws for a missing directory.
            fileSystemWatcher = new FileSystemWatcher(fileDir.FullName);
            // 64 KB is the largest buffer FileSystemWatcher accepts. It lowers the chance of lost
            // events when many files arrive at once.
            fileSystemWatcher.InternalBufferSize = 65536;
            // Only name changes are watched, so create, delete and rename fire but edits to file
            // contents do not.
            fileSystemWatcher.NotifyFilter = NotifyFilters.FileName;
            // Events stay off until EnableRaisingEvents(true), so the initial scan and anything
            // before that produce no callbacks.
            fileSystemWatcher.EnableRaisingEvents = false;

            fileSystemWatcher.Renamed += new RenamedEventHandler(mFileSystemWatcher_Renamed);
            fileSystemWatcher.Deleted += new FileSystemEventHandler(mFileSystemWatcher_Deleted);
            fileSystemWatcher.Created += new FileSystemEventHandler(mFileSystemWatcher_Created);
        }

        public List<FileItem> GetFileItemListClone()
        {
            List<FileItem> result = new List<FileItem>(fileItems.Count);

            lock (fileItems)
            {
                foreach (FileItem item in fileItems)
                {
                    result.Add((FileItem)item.Clone());
                }
            }

            return result;
        }

        public void EnableRaisingEvents(bool inEnable)
        {
            fileSystemWatcher.EnableRaisingEvents = inEnable;
        }

        public string GetFolderPath()
        {
            return fileDir.FullName;
        }

        /// <summary>
        /// The item's own file in the folder: for a pickup file the shortcut, not its target.
        /// </summary>
        public string GetFilePath(FileItem item)
        {
            return fileDir.FullName + "\\" + item.Filename;
        }

        /// <summary>
        /// The list a NEO device sees: the Pickup Zone while it holds text, then each available
        /// file that still exists, by its shown name. Key is the entry's 1-based position.
        /// </summary>
        public NEOFileList GetNEOFileList(string pickupZoneText)
        {
            List<FileDescription> descs = new List<FileDescription>();
            if (!string.IsNullOrEmpty(pickupZoneText))
            {
                FileDescription zone = new FileDescription();
                zone.Id = kPickupZoneFileId;
                zone.Name = kPickupZoneFileName;
                zone.Date = string.Empty;
                descs.Add(zone);
            }

            List<FileItem> items;
            lock (fileItems)
            {
                items = new List<FileItem>(fileItems);
            }
            items.Sort((a, b) => string.Compare(a.FilenameDisplay(), b.FilenameDisplay(), StringComparison.CurrentCultureIgnoreCase));
            foreach (FileItem item in items)
            {
                // Exists was read when the item was made, so the target is looked up again.
                string path = FileUtils.ResolveFilePath(GetFilePath(item));
                if (item.IsAvailable && item.Exists && path.Length > 0)
                {
                    FileDescription desc = new FileDescription();
                    desc.Id = item.id;
                    desc.Name = item.FilenameDisplay();
                    desc.Date = File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm");
                    descs.Add(desc);
                }
            }

            FileDescription[] result = descs.ToArray();
            for (int i = 0; i < result.Length; i++)
            {
                result[i].Key = (i + 1).ToString();
            }
            return new NEOFileList(result);
        }

        /// <summary>
        /// The text of the item's file, a shortcut followed to its target. Null for an unknown id
        /// or a file that cannot be read.
        /// </summary>
        public string ReadFileText(string id)
        {
            FileItem item = GetFileItemById(id, false);
            if (item == null)
                return null;

            try
            {
                return File.ReadAllText(FileUtils.ResolveFilePath(GetFilePath(item)), Encoding.Default);
            }
            catch (Exception e)
            {
                ClientLogging.Instance.LogException(e);
                return null;
            }
        }

        public FileItem GetFileItemById(string id)
        {
            return GetFileItemById(id, true);
        }

        public FileItem GetFileItemById(string id, bool clone)
        {
            FileItem result = null;

            lock (fileItems)
            {
                foreach (FileItem item in fileItems)
                {
                    if (item.id.CompareTo(id) == 0)
                    {
                        result = item;
                        break;
                    }
                }
            }
            if (result != null)
            {
                if (clone == true)
                    result = (FileItem)result.Clone();
            }
        
            return result;
        }
        

        public FileItem GetFileItemByName(string name, bool clone)
        {
            FileItem result = null;

            lock (fileItems)
            {
                foreach (FileItem item in fileItems)
                {
                    // A stored shortcut matches either its own name or its name without ".lnk". An
                    // item of the name itself wins over a shortcut of that name.
                    if (item.Filename.CompareTo(name) == 0 || (result == null && item.Filename.CompareTo(name + ".lnk") == 0))
                    {
                        result = item;
                        if (item.Filename.CompareTo(name) == 0)
                            break;
                    }
                }
            }
            if (result != null)
            {
                if (clone == true)
                    result = (FileItem)result.Clone();
            }
        
            return result;
        }
        
        private bool HasValidExtension(string filename)
        {
            bool result = false;
            // Case-insensitive, so "A.TXT" and "a.Txt.LNK" are both accepted.
            if (filename.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) == true
                || filename.EndsWith(".txt.lnk", StringComparison.OrdinalIgnoreCase) == true)
            {
                result = true;
            }
            return result;
        }
        
        private void mFileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            if (HasValidExtension(e.Name) == false)
                return;

            // Create new file item for it and add it
            FileItem item = CreateFileItem(e.Name);
            Add(item, true);
        }

        private void mFileSystemWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (HasValidExtension(e.Name) == false)
                return;

            FileItem fileItem = GetFileItemByName(e.Name, false);
            // Deleting a file that is not in the list is ignored.
            if (fileItem == null)
                return;

            RemoveAndNotify(fileItem);
        }

        private void mFileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            FileItem item = null;
            // Rename cases: text to text renames the item, text to non-text removes it, non-text
            // to text adds a new item, and non-text to non-text is ignored. A text name that is
            // not in the list is also ignored.
            if (HasValidExtension(e.OldName) == true)
            {
                item = GetFileItemByName(e.OldName, false);
                if (item == null)
                    return;

                if (HasValidExtension(e.Name) == true)
                {
                    item.Filename = e.Name;
                    ChangeNotify(item);
                }
                else
                {
                    RemoveAndNotify(item);
                }
            }
            else
            {
                if (HasValidExtension(e.Name) == true)
                {
                    // Create a new file item for it
                    item = CreateFileItem(e.Name);
                    Add(item, true);
                }
            }
        }
        
        private void InitFileList(string inFileDir)
        {
            // Clear file items
            fileItems = new List<FileItem>();

            // Set new directory
            fileDir = new DirectoryInfo(inFileDir);

            // create directory if it doesn't already exist
            if (fileDir.Exists == false)
            {
                fileDir.Create();
            }

            // reset count
            nextFileCounter = 0;
            
            // read directory for txt files and create new fileItems
            FileInfo[] fileList = fileDir.GetFiles(kTextFileWatchPath, SearchOption.TopDirectoryOnly);
            foreach (FileInfo item in fileList)
            {
                if (item.Name.EndsWith(".txt", true, null) || item.Name.EndsWith(".txt.lnk", true, null))
                {
                    FileItem fileItem = CreateFileItem(item.Name);
                    Add(fileItem);
                }
            }
        }

        public FileItem CreateFileItem(string filename)
        {
            string resolvedPath;
            string link = fileDir.FullName + "\\" + filename;
            resolvedPath = FileUtils.ResolveFilePath(link);
            
            // generate ID
            nextFileCounter++; // reset when switching folders
            // Every call uses up a number even if the item is never added. The third call gives
            // "File 3", and numbers are not reused after deletion.
            string id = "File " + nextFileCounter.ToString();

            // The item is sendable only if the resolved path exists at creation time.
            bool sendable = File.Exists(resolvedPath);
            return new FileItem(filename, id, string.Empty, true, sendable);
        }

        public void Add(FileItem item)
        {
            Add(item, false);
        }

        public void Add(FileItem item, bool withCallback)
        {
            lock (fileItems)
            {
                fileItems.Add(item);
            }
            // Only watcher-driven adds pass true. Even then the callback fires only while events
            // are enabled.
            if (withCallback == true && FileItemCallbackCreated != null && fileSystemWatcher.EnableRaisingEvents == true)
                FileItemCallbackCreated((FileItem)item.Clone());
        }

        public void RemoveAndNotify(FileItem item)
        {
            lock (fileItems)
            {
                if (fileItems.Contains(item))
                {
                    fileItems.Remove(item);
                }
            }
            // The removed callback fires even when the item was not in the list.
            if (FileItemCallbackRemoved != null && fileSystemWatcher.EnableRaisingEvents == true)
                FileItemCallbackRemoved((FileItem)item.Clone());
        }

        public void ChangeNotify(FileItem item)
        {
            if (FileItemCallbackChanged != null && fileSystemWatcher.EnableRaisingEvents == true)
                FileItemCallbackChanged((FileItem)item.Clone());
        }
    }
}
