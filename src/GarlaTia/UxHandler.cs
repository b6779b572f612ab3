/*
 * Holds the preferences and the two folder-backed file lists, pickup and received, that the main
 * window and the pill show, and answers NEO devices through IFileTransfer. The constructor loads
 * the preferences, RegisterGarlaTiaViews hands over the two windows, and InitializeData must
 * succeed before any file method runs, since those methods use pickupFileList or receivedFileList
 * without a null check. The drag-and-drop handlers and the device methods only write into the
 * lists' folders; no code here adds an item to a list directly. List changes reach the windows
 * through the six FileItem events, re-raised by lambdas set in CreateFileLists. CloseGarlaTia
 * saves the window and pill positions and shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GarlaTia
{
    /// <summary>
    /// Holds the program's data for the two windows: the preferences, the lists of files for
    /// pickup and files received, and the pickup zone text. It also serves the NEO devices through
    /// IFileTransfer. The rules that need no window live in FileItemList and FileUtils.
    /// </summary>
    public class UxHandler : IFileTransfer
    {
        /// <summary>
        /// Custom drag formats. A row dragged out of one list carries a single path string under
        /// its format, which lets the other list tell a drag between lists from a file drop out of
        /// Explorer.
        /// </summary>
        public const string kPickupFileDragFormat = "GarlaTiaPickupFile";
        public const string kReceivedFileDragFormat = "GarlaTiaReceivedFile";
        /// <summary>
        /// Both folder names are joined under the working directory, so the lists live in these two
        /// subfolders of it.
        /// </summary>
        private const string kPickupFolderName = "Files for Pickup";
        private const string kReceivedFolderName = "Files Received";

        public delegate void PickupZoneTextChangedHandler();
        /// <summary>
        /// The string passed is the address of the device that opened the pickup zone entry.
        /// </summary>
        public delegate void PickupZoneNEOFileOpenTallyHandler(string deviceId);
        public delegate void ReceivedFilesFileReceivedIndicationHandler();

        public event PickupZoneTextChangedHandler PickupZoneTextChanged;
        public event PickupZoneNEOFileOpenTallyHandler PickupZoneNEOFileOpenTally;
        public event ReceivedFilesFileReceivedIndicationHandler ReceivedFilesFileReceivedIndication;

        public event FileItem.FileItemCallback PickupFileItemCallbackCreated;
        public event FileItem.FileItemCallback PickupFileItemCallbackChanged;
        public event FileItem.FileItemCallback PickupFileItemCallbackRemoved;
        public event FileItem.FileItemCallback ReceivedFileItemCallbackCreated;
        public event FileItem.FileItemCallback ReceivedFileItemCallbackChanged;
        public event FileItem.FileItemCallback ReceivedFileItemCallbackRemoved;

        private PreferencesData preferences;
        private FileItemList pickupFileList;
        private FileItemList receivedFileList;
        /// <summary>
        /// Starts empty rather than null, so the first drop and the first device read can use
        /// Length at once.
        /// </summary>
        private string pickupZoneText = string.Empty;
        private MainWindow mainWindow;
        private GarlaTiaPill pill;
        private Window aboutBox;
        /// <summary>
        /// Built on the first enable with minimizing on, then reused; each later enable only resets
        /// its interval.
        /// </summary>
        private DispatcherTimer pillTimer;
        /// <summary>
        /// Set once by CloseGarlaTia and never cleared.
        /// </summary>
        private bool closing = false;

        /// <summary>
        /// Within this class it is cleared only while the folder browser in ArchiveReceivedFiles is
        /// open.
        /// </summary>
        public bool MainScreenCanGoTransparent { get; set; }
        /// <summary>
        /// WindowResizer sets this on mouse down over a resize element and clears it on mouse up.
        /// </summary>
        public bool ResizingInProgress { get; set; }

        public UxHandler()
        {
            // Loaded here, as the pill asks for its first state before the windows are registered.
            preferences = new PreferencesData();
            MainScreenCanGoTransparent = true;
        }

        public void RegisterGarlaTiaViews(MainWindow main, GarlaTiaPill pill)
        {
            this.mainWindow = main;
            this.pill = pill;
        }

        #region Data

        /// <summary>
        /// Any exception from building either list is logged and shown, and false tells the caller
        /// the data is not usable.
        /// </summary>
        public bool InitializeData()
        {
            try
            {
                CreateFileLists();
                return true;
            }
            catch (Exception e)
            {
                ClientLogging.Instance.LogException(e);
                ShowError("The file locations could not be opened: " + Environment.NewLine + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds both lists in the working directory. Each list's callbacks are passed on through
        /// this object's events, so the windows' handlers outlive a rebuild.
        /// </summary>
        private void CreateFileLists()
        {
            pickupFileList = new FileItemList(preferences.WorkingDirectory + "\\" + kPickupFolderName);
            // Each lambda reads the event when it runs, not when it is set, so handlers added
            // after this call are still reached.
            pickupFileList.FileItemCallbackCreated = item => { if (PickupFileItemCallbackCreated != null) PickupFileItemCallbackCreated(item); };
            pickupFileList.FileItemCallbackChanged = item => { if (PickupFileItemCallbackChanged != null) PickupFileItemCallbackChanged(item); };
            pickupFileList.FileItemCallbackRemoved = item => { if (PickupFileItemCallbackRemoved != null) PickupFileItemCallbackRemoved(item); };

            receivedFileList = new FileItemList(preferences.WorkingDirectory + "\\" + kReceivedFolderName);
            receivedFileList.FileItemCallbackCreated = item => { if (ReceivedFileItemCallbackCreated != null) ReceivedFileItemCallbackCreated(item); };
            receivedFileList.FileItemCallbackChanged = item => { if (ReceivedFileItemCallbackChanged != null) ReceivedFileItemCallbackChanged(item); };
            receivedFileList.FileItemCallbackRemoved = item => { if (ReceivedFileItemCallbackRemoved != null) ReceivedFileItemCallbackRemoved(item); };
        }

        public bool ValidateFileDataLocations()
        {
            // Only the working directory is checked, not the two subfolders beneath it.
            return Directory.Exists(preferences.WorkingDirectory);
        }

        /// <summary>
        /// Rereads the preferences the dialog saved. True when the working directory changed and
        /// both lists were built anew there.
        /// </summary>
        public bool LoadPreferences()
        {
            string previousWorkingDirectory = preferences.WorkingDirectory;
            preferences = new PreferencesData();
            // An exact string compare, so a path that differs only in letter case or a trailing
            // separator still counts as changed and rebuilds both lists.
            if (preferences.WorkingDirectory == previousWorkingDirectory)
                return false;

            // The old lists' watchers would otherwise go on reporting the old folders.
            EnableFileEvents(false);
            // Nothing here turns on the new lists' events; the caller decides when
            // EnableFileEvents(true) runs.
            CreateFileLists();
            return true;
        }

        public bool AnonymousMode
        {
            get { return preferences.HideFilenames; }
        }

        public bool GetInitialPillState()
        {
            return preferences.PillExpanded;
        }

        public List<FileItem> GetPickupFilesList()
        {
            return pickupFileList.GetFileItemListClone();
        }

        public List<FileItem> GetReceivedFilesList()
        {
            return receivedFileList.GetFileItemListClone();
        }

        public void EnableFileEvents(bool enable)
        {
            pickupFileList.EnableRaisingEvents(enable);
            receivedFileList.EnableRaisingEvents(enable);
        }

        public string PickupZoneText
        {
            get { return pickupZoneText; }
            set
            {
                // Only a real change raises PickupZoneTextChanged, so setting the same text again
                // sends no notice.
                if (value != pickupZoneText)
                {
                    pickupZoneText = value;
                    if (PickupZoneTextChanged != null)
                        PickupZoneTextChanged();
                }
            }
        }

        #endregion

        #region Drag and drop

        public bool PickupZone_DragEnter(object sender, DragEventArgs e)
        {
            // The return value tells the caller whether to accept the drag; any Unicode text is
            // allowed.
            return e.Data.GetDataPresent(DataFormats.UnicodeText);
        }

        public void PickupZone_Drop(object sender, DragEventArgs e)
        {
            string text = (string)e.Data.GetData(DataFormats.UnicodeText);
            // New text goes on a line of its own: with the zone holding "A", a drop of "B" gives
            // "A", a newline, then "B"; an empty zone gives just "B", with no leading newline.
            PickupZoneText = PickupZoneText.Length > 0 ? PickupZoneText + Environment.NewLine + text : text;
        }

        public bool PickupFiles_DragEnter(object sender, DragEventArgs e)
        {
            // A row from the received list is always allowed; a file drop is allowed when at least
            // one path has the text extension, and Drop ignores the rest.
            return GetDroppedTextFiles(e).Length > 0 || e.Data.GetDataPresent(kReceivedFileDragFormat);
        }

        public void PickupFiles_Drop(object sender, DragEventArgs e)
        {
            // The list's own format is checked first, so a drag carrying both formats adds only
            // the dragged row.
            if (e.Data.GetDataPresent(kReceivedFileDragFormat))
                AddPickupFiles(new string[] { (string)e.Data.GetData(kReceivedFileDragFormat) });
            else
                AddPickupFiles(GetDroppedTextFiles(e));
        }

        public bool ReceivedFiles_DragEnter(object sender, DragEventArgs e)
        {
            return GetDroppedTextFiles(e).Length > 0 || e.Data.GetDataPresent(kPickupFileDragFormat);
        }

        public void ReceivedFiles_Drop(object sender, DragEventArgs e)
        {
            // Files are copied, not moved, so the pickup file stays in its list while a copy
            // appears under received.
            string[] paths = e.Data.GetDataPresent(kPickupFileDragFormat)
                ? new string[] { (string)e.Data.GetData(kPickupFileDragFormat) }
                : GetDroppedTextFiles(e);

            foreach (string path in paths)
            {
                File.Copy(path, FileUtils.GetFreeFilePath(receivedFileList.GetFolderPath(),
                    Path.GetFileNameWithoutExtension(path), Path.GetExtension(path)));
            }
        }

        private static string[] GetDroppedTextFiles(DragEventArgs e)
        {
            // The as cast gives null when there is no file drop, which is answered with an empty
            // array rather than null.
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null)
                return new string[0];

            // The extension test ignores case, so upper and lower case extensions both pass.
            return Array.FindAll(paths, path => path.EndsWith(FileUtils.kTextFileExt, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Files

        public void AddPickupFiles(string[] paths)
        {
            // CreateShortcutsInFolder returns the paths it did not add, and only those are listed
            // to the user.
            string[] skipped = FileUtils.CreateShortcutsInFolder(pickupFileList.GetFolderPath(), paths);
            if (skipped.Length > 0)
            {
                ShowError("These files were not added, as they are not text files or are already for pickup:"
                    + Environment.NewLine + string.Join(Environment.NewLine, skipped));
            }
        }

        /// <summary>
        /// The list that holds the id, or null.
        /// </summary>
        private FileItemList GetListOfItem(string id)
        {
            // The pickup list is searched first, so an id found in both lists resolves to pickup.
            if (pickupFileList.GetFileItemById(id, false) != null)
                return pickupFileList;
            if (receivedFileList.GetFileItemById(id, false) != null)
                return receivedFileList;
            return null;
        }

        public string GetItemFullPath(string id)
        {
            FileItemList list = GetListOfItem(id);
            if (list == null)
                return string.Empty;

            // An empty string means the id is in neither list; ValidatePickupFileExistance treats
            // an empty path as a missing file.
            return FileUtils.ResolveFilePath(list.GetFilePath(list.GetFileItemById(id, false)));
        }

        public void LaunchTextFile(string id)
        {
            FileUtils.LaunchFilePath(GetItemFullPath(id));
        }

        /// <summary>
        /// A file can go while it is listed, or a shortcut's target can. The row is told when that
        /// changes, so it shows the file missing.
        /// </summary>
        public void ValidatePickupFileExistance(string id)
        {
            FileItemList list = GetListOfItem(id);
            if (list == null)
                return;

            FileItem item = list.GetFileItemById(id, false);
            // Any non-empty resolved path counts as existing.
            bool exists = GetItemFullPath(id).Length > 0;
            // The row is notified only when the state flips, so repeated checks of an unchanged
            // file raise nothing.
            if (item.Exists != exists)
            {
                item.Exists = exists;
                list.ChangeNotify(item);
            }
        }

        public void ChangePickupFileAvailability(string id, bool available)
        {
            // Only the pickup list is searched; an unknown id is ignored.
            FileItem item = pickupFileList.GetFileItemById(id, false);
            if (item != null)
                item.IsAvailable = available;
        }

        public void RemovePickupFiles(List<string> ids)
        {
            RemoveFiles(pickupFileList, ids);
        }

        public void RemoveReceivedFiles(List<string> ids)
        {
            RemoveFiles(receivedFileList, ids);
        }

        /// <summary>
        /// Deletes each item's own file; a pickup shortcut goes, never its target. The watcher then
        /// takes the item out of the list.
        /// </summary>
        private void RemoveFiles(FileItemList list, List<string> ids)
        {
            foreach (string id in ids)
            {
                FileItem item = list.GetFileItemById(id, false);
                if (item != null)
                    FileUtils.DeleteShortcutOrRecycleFile(list.GetFilePath(item));
            }
        }

        public bool CheckandValidateDeletePref(int count)
        {
            // With confirmation turned off, every removal goes ahead without asking.
            if (!preferences.ShowConfirmation)
                return true;

            // The count is used only in the question text; Yes is the only answer that allows
            // removal.
            return MessageBox.Show(mainWindow, "Remove the " + count + " selected file(s)?", FileUtils.kAppName,
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Moves the received files to a folder the teacher picks, under names free there.
        /// </summary>
        public void ArchiveReceivedFiles(List<string> ids)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Select the folder to save the received files in.";
            // Kept opaque while the dialog has the focus, as the main window's own dialogs do, so
            // the pill timer does not hide the window under it.
            MainScreenCanGoTransparent = false;
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            MainScreenCanGoTransparent = true;
            if (result != System.Windows.Forms.DialogResult.OK)
                return;

            // Ids no longer in the list are skipped. The name comes from item.Filename, so the
            // file keeps its extension in the chosen folder.
            foreach (string id in ids)
            {
                FileItem item = receivedFileList.GetFileItemById(id, false);
                if (item != null)
                {
                    File.Move(receivedFileList.GetFilePath(item), FileUtils.GetFreeFilePath(dialog.SelectedPath,
                        Path.GetFileNameWithoutExtension(item.Filename), Path.GetExtension(item.Filename)));
                }
            }
        }

        #endregion

        #region Windows

        public void ShowError(string text)
        {
            MessageBox.Show(mainWindow, text, FileUtils.kAppName);
        }

        public void ShowAboutBox(bool show)
        {
            if (show)
            {
                // Only one about box exists at a time: Hide keeps it for reuse, and Closed clears
                // the field so the next show builds a new one.
                if (aboutBox == null)
                {
                    TextBlock about = new TextBlock();
                    about.Margin = new Thickness(24);
                    about.Text = FileUtils.kAppName + Environment.NewLine
                        + "Version " + Assembly.GetExecutingAssembly().GetName().Version;

                    aboutBox = new Window();
                    aboutBox.Title = "About " + FileUtils.kAppName;
                    aboutBox.Owner = mainWindow;
                    aboutBox.Content = about;
                    aboutBox.SizeToContent = SizeToContent.WidthAndHeight;
                    aboutBox.ResizeMode = ResizeMode.NoResize;
                    aboutBox.ShowInTaskbar = false;
                    aboutBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    aboutBox.Closed += delegate { aboutBox = null; };
                }
                aboutBox.Show();
            }
            else if (aboutBox != null)
            {
                aboutBox.Hide();
            }
        }

        public void SetWindowPosition(MainWindow main, GarlaTiaPill pill)
        {
            // The array holds left, top, width and height in the order CloseGarlaTia writes them;
            // a missing entry leaves the window where XAML put it.
            int[] window = preferences.WindowPosition;
            if (window != null)
            {
                main.Left = window[0];
                main.Top = window[1];
                main.Width = window[2];
                main.Height = window[3];
            }

            int[] pillPosition = preferences.PillPosition;
            if (pillPosition != null)
            {
                pill.Left = pillPosition[0];
                pill.Top = pillPosition[1];
            }
            else
            {
                // With no saved position, the pill sits at the bottom-right corner of the work
                // area, its size taken from PillRectangle.
                Rect pillRectangle = pill.PillRectangle;
                pill.Left = SystemParameters.WorkArea.Right - pillRectangle.Width;
                pill.Top = SystemParameters.WorkArea.Bottom - pillRectangle.Height;
            }
        }

        public void SwitchGarlaTiaView()
        {
            // Each call leaves exactly one of the two windows shown and active.
            if (mainWindow.IsVisible)
            {
                mainWindow.Hide();
                pill.Show();
                pill.Activate();
            }
            else
            {
                pill.Hide();
                mainWindow.Show();
                mainWindow.Activate();
            }
        }

        public void EnablePillTimer(bool enable)
        {
            // Stopping first means each enable restarts the full delay instead of letting an
            // earlier countdown finish.
            if (pillTimer != null)
                pillTimer.Stop();

            // MinimizeDelay is read as seconds. With Minimize off, an enable only stops the timer.
            if (enable && preferences.Minimize)
            {
                if (pillTimer == null)
                {
                    pillTimer = new DispatcherTimer();
                    pillTimer.Tick += PillTimer_Tick;
                }
                pillTimer.Interval = TimeSpan.FromSeconds(preferences.MinimizeDelay);
                pillTimer.Start();
            }
        }

        private void PillTimer_Tick(object sender, EventArgs e)
        {
            pillTimer.Stop();
            // Hiding the main window deactivates it, which starts the timer again; once the pill
            // shows there is nothing left to switch.
            if (mainWindow.IsVisible)
                SwitchGarlaTiaView();
        }

        /// <summary>
        /// The main window, the pill and the lost server all call this; only the first call acts.
        /// </summary>
        public void CloseGarlaTia()
        {
            if (closing)
                return;
            // Set before any work, so a call that comes back while the windows close during
            // Shutdown returns at once.
            closing = true;

            EnablePillTimer(false);
            try
            {
                // mainWindow and pill are set together in RegisterGarlaTiaViews, so only
                // mainWindow is checked before reading both.
                if (mainWindow != null)
                {
                    // ActualWidth and ActualHeight are used because Width and Height stay unset
                    // until the first resize.
                    preferences.WindowPosition = new int[] { (int)mainWindow.Left, (int)mainWindow.Top, (int)mainWindow.ActualWidth, (int)mainWindow.ActualHeight };
                    Rect pillRectangle = pill.PillRectangle;
                    // The pill is saved from PillRectangle, and SetWindowPosition puts those
                    // values back into the pill's Left and Top.
                    preferences.PillPosition = new int[] { (int)pillRectangle.Left, (int)pillRectangle.Top };
                    preferences.PillExpanded = pill.PillStateExpanded;
                }
                preferences.SavePreferences();
            }
            catch (Exception e)
            {
                // A failure to save is only logged; the application still shuts down.
                ClientLogging.Instance.LogException(e);
            }
            Application.Current.Shutdown();
        }

        #endregion

        #region IFileTransfer Members

        public NEOFileList GetNEOFileList()
        {
            // The zone text goes to the list as well, so the device sees it as an entry alongside
            // the files.
            return pickupFileList.GetNEOFileList(PickupZoneText);
        }

        public string GetNEOFileText(string deviceAddress, string fileId)
        {
            // The zone entry is served from memory, and each open of it is reported with the
            // device's address; any other id is read from the pickup folder.
            if (fileId == FileItemList.kPickupZoneFileId)
            {
                if (PickupZoneNEOFileOpenTally != null)
                    PickupZoneNEOFileOpenTally(deviceAddress);
                return PickupZoneText;
            }
            // A null result here becomes a 404 reply in DeviceSession.GetFile.
            return pickupFileList.ReadFileText(fileId);
        }

        public void SaveNEOFile(string filename, string text)
        {
            // Exceptions from saving pass up to DeviceSession.SendFile, which answers 400 with
            // their message; the indication below fires only after a save succeeds.
            FileUtils.SaveReceivedFile(receivedFileList.GetFolderPath(), filename, text,
                preferences.RequireFilename, preferences.AddDateToFilename);
            if (ReceivedFilesFileReceivedIndication != null)
                ReceivedFilesFileReceivedIndication();
        }

        #endregion
    }
}
