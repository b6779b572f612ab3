/*
 * Builds the folder paths the application reads and writes, reads and creates Windows shell
 * shortcuts to text files, deletes or recycles files, saves received text under a name that does
 * not collide, and checks for running processes by name. The path helpers only join strings onto
 * Environment special folders, and the two Program Files lookups fall back from the native folder
 * to the x86 one. Every shortcut read or write goes through the one shared WshShellClass instance
 * while holding shellFileAccessLock. SaveReceivedFile relies on GetFreeFilePath so that no
 * existing file is overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;

using WshShellClass = IWshRuntimeLibrary.WshShellClass;
using IWshShortcut = IWshRuntimeLibrary.IWshShortcut;

namespace GarlaTia
{
    class FileUtils
    {
        /* routines for getting file system folder names, etc. */

        public const string kAppName = "NEO Share";
        public const string kPelrovexFolderName = "DorraTra";
        public const string kTextFileExt = ".txt";
        public const string kShortcutExt = ".lnk";
        public const string kTextFileShortcutExt = kTextFileExt + kShortcutExt;
        public const string kFolderSeperator = "\\";
        public const string kAnonymousFilePrefix = "File ";
        /// <summary>
        /// Regex character class matching backslash, slash, colon, asterisk, question mark, double
        /// quote, angle brackets and pipe; SaveReceivedFile replaces each match with an underscore.
        /// </summary>
        public const string kBadFileChars = "[\\\\/:\\*\\?\"<>\\|]";
        public static char kDirSeparator = Path.DirectorySeparatorChar;
        public const string kFilenameRequiredMessage = "The file must be named before sending";

        /// <summary>
        /// One shell object shared by both shortcut methods here, each of which uses it only inside
        /// a lock on shellFileAccessLock.
        /// </summary>
        public static WshShellClass wshShell = new WshShellClass();
        public static readonly object shellFileAccessLock = new object();


        public static DirectoryInfo GetDefaultDataFolder()
        {
            return new DirectoryInfo(GetDefaultDataFolderPath());

        }

        public static string GetDefaultDataFolderPath()
        {
            // Personal is the user's Documents folder, so the result is that folder with kAppName
            // appended; the folder is not created here.
            string dataFolderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + kDirSeparator + kAppName;
            return dataFolderPath;
        }

        public static string GetDorraTraProgramFilesPath()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + kDirSeparator + kPelrovexFolderName;
        }

        public static string GetDorraTraProgramFilesX86Path()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86) + kDirSeparator + kPelrovexFolderName;
        }


        public static string GetWriteOnsFolderPath()
        {
            string teacherDocFolderPath = FileUtils.GetDorraTraProgramFilesPath() + kDirSeparator + "Write On Text Files";
            // When the folder is missing under the native Program Files, the x86 path is returned
            // without checking that it exists either.
            if (!Directory.Exists(teacherDocFolderPath))
                teacherDocFolderPath = FileUtils.GetDorraTraProgramFilesX86Path() + kDirSeparator + "Write On Text Files";
            return teacherDocFolderPath;
        }

        public static string GetSampleLinkedFilesFolderPath()
        {
            string sampleFolderPath = FileUtils.GetDorraTraProgramFilesPath() + kDirSeparator + "Sample Linked Files";
            // Same fallback as GetWriteOnsFolderPath: the x86 path is returned unchecked.
            if (!Directory.Exists(sampleFolderPath))
                sampleFolderPath = FileUtils.GetDorraTraProgramFilesX86Path() + kDirSeparator + "Sample Linked Files";
            return sampleFolderPath;
        }


        public static string GetDorraTraCommonAppDataPath()
        {
            return FileUtils.GetCommonAppDataFolder() + "\\" + kPelrovexFolderName;
        }

        public static string GetDorraTraAppDataPath()
        {
            return FileUtils.GetAppDataFolder() + "\\" + kPelrovexFolderName;
        }

        public static string GetAppDataFolder()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        }

        public static string GetCommonAppDataFolder()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
        }

        public static string GetGarlaTiaApplicationDataFolder()
        {
            return FileUtils.GetAppDataFolder() + "\\" + kAppName;
        }


        /// <summary>
        /// Returns the path unchanged for an existing ordinary file, the target for an existing
        /// shortcut whose target exists, and an empty string in every other case.
        /// </summary>
        public static string ResolveFilePath(string filePath)
        {
            string resolvedPath = filePath;

            // is the file an actual file?
            if (File.Exists(resolvedPath))
            {
                // The ending is compared case-sensitively, so a file ending in .LNK is returned as
                // itself rather than followed.
                if (filePath.EndsWith(kShortcutExt))
                {
                    resolvedPath = GetShortcutTargetFile(filePath);
                    if (!File.Exists(resolvedPath))
                    {
                        resolvedPath = "";
                    }
                }
            }
            else
            {
                resolvedPath = "";
            }

            return resolvedPath;
        }

        public static string GetShortcutTargetFile(string shortcutFilepath)
        {
            if (!File.Exists(shortcutFilepath))
                return string.Empty;

            string targetPath = string.Empty;

            // CreateShortcut on an existing .lnk path loads that shortcut, so reading TargetPath
            // needs no Save; the lock serializes use of the shared shell object.
            lock (FileUtils.shellFileAccessLock)
            {
                IWshShortcut shortcut = (IWshShortcut)FileUtils.wshShell.CreateShortcut(shortcutFilepath);
                targetPath = shortcut.TargetPath;
            }

            return targetPath;
        }

        public static void DeleteShortcutOrRecycleFile(string filepath)
        {
            // Shortcut detection here ignores case; a shortcut is deleted outright because only
            // the link goes, while any other file is sent to the Recycle Bin.
            if (filepath.EndsWith(kShortcutExt, StringComparison.OrdinalIgnoreCase))
            {
                // just remove the shortcut
                File.Delete(filepath);
            }
            else
            {
                FileUtils.DeleteFileToRecycleBin(filepath);
            }
        }

        /// <summary>
        /// OnlyErrorDialogs shows no progress UI but lets the VisualBasic file API show a dialog if
        /// the deletion fails.
        /// </summary>
        public static void DeleteFileToRecycleBin(string filepath)
        {
            /* this simulates an actual delete, except that the file is moved to the recycle bin instead of
             * being completely deleted. this is more user friendly, since they have a chance to recover
             * it if they accidentally delete something.
             */

            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                filepath,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }

        /// <summary>
        /// Returns the input paths that got no shortcut: those not ending in .txt (compared
        /// ignoring case) and those whose shortcut already exists in the destination, which is
        /// created first if missing.
        /// </summary>
        public static string[] CreateShortcutsInFolder(string destinationPath, string[] filepaths)
        {
            DirectoryInfo folderInfo = new DirectoryInfo(destinationPath);

            // create folder if it doesn't exist
            if (!folderInfo.Exists)
                folderInfo.Create();

            // create shortcuts
            List<string> skippedFiles = new List<string>();
            string lnkFilename;

            foreach (string filepath in filepaths)
            {
                // only text files
                if (filepath.EndsWith(kTextFileExt, true, null))
                {
                    // does a shortcut already exist in the destination folder for this file?
                    lnkFilename = folderInfo.FullName + "\\";
                    // The link keeps the full file name, so a\b\notes.txt becomes
                    // destination\notes.txt.lnk; two sources with the same file name map to the
                    // same link, and the second is skipped.
                    lnkFilename += Path.GetFileName(filepath) + kShortcutExt;

                    if (!File.Exists(lnkFilename))
                    {
                        lock (FileUtils.shellFileAccessLock)
                        {
                            IWshShortcut shortcut = (IWshShortcut)FileUtils.wshShell.CreateShortcut(lnkFilename);
                            // GetFullPath resolves relative inputs against the current directory,
                            // so the link points to an absolute location.
                            shortcut.TargetPath = Path.GetFullPath(filepath);
                            shortcut.Description = Path.GetFileName(filepath);
                            shortcut.Save();
                        }
                    }
                    else
                    {
                        skippedFiles.Add(filepath);
                    }
                }
                else
                {
                    skippedFiles.Add(filepath);
                }
            }

            return skippedFiles.ToArray();
        }

        /// <summary>
        /// Saves the text a device sent into folder and returns the new file's path. Characters
        /// Windows forbids are replaced. An unnamed file is refused when a name is required, else
        /// it takes the first free anonymous name. Nothing is overwritten.
        /// </summary>
        public static string SaveReceivedFile(string folder, string filename, string text, bool requireFilename, bool addDate)
        {
            // Trim runs before the replacement, so "  a:b " becomes "a_b"; a name made only of
            // forbidden characters, such as "?", becomes "_" and is not treated as unnamed.
            string name = Regex.Replace(filename.Trim(), kBadFileChars, "_");
            // The date suffix goes after any anonymous number and before the extension.
            string date = addDate ? " " + DateTime.Now.ToString("yyyy-MM-dd") : string.Empty;

            if (name.Length == 0)
            {
                if (requireFilename)
                    throw new ArgumentException(kFilenameRequiredMessage);

                int number = 1;
                // Counts up from 1 until the candidate is free, checking with the same date suffix
                // that will be used: with File 1.txt and File 2.txt present, the name becomes File
                // 3.
                while (File.Exists(folder + kFolderSeperator + kAnonymousFilePrefix + number + date + kTextFileExt))
                    number++;
                name = kAnonymousFilePrefix + number;
            }

            // The anonymous branch has already chosen a free name, so GetFreeFilePath adds a
            // number only when a given name collides.
            string path = GetFreeFilePath(folder, name + date, kTextFileExt);
            File.WriteAllText(path, text, Encoding.Default);
            return path;
        }

        /// <summary>
        /// folder\name plus ext, or, when a file has that name already, the first free of "name 2",
        /// "name 3" and so on.
        /// </summary>
        public static string GetFreeFilePath(string folder, string name, string ext)
        {
            string path = folder + kFolderSeperator + name + ext;
            // Numbering starts at 2 so that the unnumbered file counts as the first: with
            // Notes.txt and Notes 2.txt present, the result is Notes 3.txt.
            for (int number = 2; File.Exists(path); number++)
            {
                path = folder + kFolderSeperator + name + " " + number + ext;
            }
            return path;
        }

        public static void LaunchFilePath(string filepath)
        {
            System.Diagnostics.Process.Start(filepath);
        }

        public static bool IsProcessRunning(string processName)
        {
            bool retVal = false;
            try
            {

                Process[] aProc = Process.GetProcesses();

                for (int i = 0; i < aProc.Length; i++)
                {
                    // ProcessName carries no .exe extension, so callers pass names such as
                    // notepad; the match ignores case.
                    if (aProc[i].ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))
                    { retVal = true; }
                    // The loop keeps going after a match so that every process object gathered is
                    // closed and disposed.
                    aProc[i].Close();
                    aProc[i].Dispose();
                }

            }
            catch (Exception e)
            {
                // Any failure is logged and the result found so far is returned, so an error
                // before a match yields false.
                ClientLogging.Instance.Log("Error getting IsProcessRunning information.");
                ClientLogging.Instance.LogException(e);
            }

            return retVal;
        }


    }

}
