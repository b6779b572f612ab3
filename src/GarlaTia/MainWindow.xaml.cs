/*
 * Runs the main window of a file-sharing client: it shows a pickup zone text box, a pickup file
 * list and a received file list, and passes every user action to a UxHandler that owns the file
 * data and the zone text. UxHandler reports changes back through callbacks, and each callback
 * moves itself onto the UI thread before it touches a list or label. The constructor allows only
 * one instance through a named mutex, loads the chrome-button images, attaches the resize grips
 * and positions the window. Window_Loaded then fills both lists, subscribes to UxHandler, turns on
 * file events and connects the ServiceHandler. Focus changes fade the window and swap its button
 * images through dependency properties. The drag handlers judge the dragged data once at DragEnter
 * and reuse that answer in DragOver.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;

namespace GarlaTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Imports user32 MoveWindow, which sets a native window's position and size in one call;
        /// the last argument asks Windows to repaint after the move. Only
        /// AnimationRectangleChangedCallback calls it, with values already cut to whole numbers.
        /// </summary>
        [DllImport("user32", CharSet = CharSet.Auto)]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        /// <summary>
        /// Registers a Rect-valued property whose change callback moves the window, so an animation
        /// or setter that targets AnimationRectangle repositions and resizes the native window on
        /// each new value. The default is an empty rectangle at the origin, and setting a value
        /// equal to the current one raises no callback.
        /// </summary>
        public static readonly DependencyProperty AnimationRectangleProperty =
                   DependencyProperty.Register("AnimationRectangle", typeof(Rect), typeof(MainWindow),
                   new UIPropertyMetadata(new Rect(0, 0, 0, 0), AnimationRectangleChangedCallback));

        /// <summary>
        /// Static accessor pair in attached-property style over the same registration;
        /// AnimationRectangleChangedCallback casts its target to Window, so the element given here
        /// has to be a window for the move to work.
        /// </summary>
        public static void SetAnimationRectangleProperty(UIElement element, Rect value)
        {
            element.SetValue(AnimationRectangleProperty, value);
        }

        public static Rect GetAnimationRectangleProperty(UIElement element)
        {
            return (Rect)element.GetValue(AnimationRectangleProperty);
        }

        /// <summary>
        /// Runs on each change of AnimationRectangle and pushes the new rectangle straight to the
        /// native window instead of going through Left, Top, Width and Height.
        /// </summary>
        private static void AnimationRectangleChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Window host = (Window)d;
            // WindowInteropHelper.Handle is zero until the window's native source exists, so a
            // value set before the window is shown reaches MoveWindow without a handle.
            IntPtr windowHandle = new System.Windows.Interop.WindowInteropHelper(host).Handle;
            Rect windowRect = (Rect)e.NewValue;
            // Each double is cast to int, which truncates toward zero: a Rect of (10.7, 20.2,
            // 300.9, 200.5) becomes 10, 20, 300, 200. The numbers reach MoveWindow unscaled, as
            // device pixels.
            MoveWindow(windowHandle, (int)windowRect.X, (int)windowRect.Y, (int)windowRect.Width, (int)windowRect.Height, true);

        }

        #region Constants
        /// <summary>
        /// Full opacity applies while the window has focus; 0.6 is applied by GoTransparent when
        /// focus is lost after startup.
        /// </summary>
        private const double OpacityVisible = 1.0;
        private const double OpacityTransparent = 0.6;
        #endregion

        #region DependencyProperties

        public double currentOpacity {
            get { return (double)GetValue(currentOpacityProperty);}
            set { SetValue(currentOpacityProperty, value); }
        }

        /// <summary>
        /// The registered default is Double.MinValue, but the constructor assigns OpacityVisible as
        /// its first step, so the window never runs with that default.
        /// </summary>
        public static readonly DependencyProperty currentOpacityProperty = DependencyProperty.Register("currentOpacity", typeof(double), typeof(MainWindow), new UIPropertyMetadata(Double.MinValue));

        /// <summary>
        /// The five image properties below hold the picture currently shown for each chrome-button
        /// state. Code swaps them between the cached im* images rather than loading new ones, and
        /// dependency-property change notification lets anything bound to them update.
        /// </summary>
        public BitmapImage currentMaxRestoreDefault
        {
            get { return (BitmapImage)GetValue(currentMaxDefaultImage); }
            set { SetValue(currentMaxDefaultImage, value); }
        }

        public static readonly DependencyProperty currentMaxDefaultImage = DependencyProperty.Register("currentMaxRestoreDefault", typeof(BitmapImage), typeof(MainWindow), new UIPropertyMetadata(null));

        public BitmapImage currentMaxRestoreDown
        {
            get { return (BitmapImage)GetValue(currentMaxDownImage); }
            set { SetValue(currentMaxDownImage, value); }
        }

        public static readonly DependencyProperty currentMaxDownImage = DependencyProperty.Register("currentMaxRestoreDown", typeof(BitmapImage), typeof(MainWindow), new UIPropertyMetadata(null));
        public BitmapImage currentMaxRestoreHover
        {
            get { return (BitmapImage)GetValue(currentMaxHoverImage); }
            set { SetValue(currentMaxHoverImage, value); }
        }
        public static readonly DependencyProperty currentMaxHoverImage = DependencyProperty.Register("currentMaxRestoreHover", typeof(BitmapImage), typeof(MainWindow), new UIPropertyMetadata(null));

        public BitmapImage currentMinimizeDefault
        {
            get { return (BitmapImage)GetValue(currentMinimizeDefaultImage); }
            set { SetValue(currentMinimizeDefaultImage, value); }
        }

        public static readonly DependencyProperty currentMinimizeDefaultImage = DependencyProperty.Register("currentMinimizeDefault", typeof(BitmapImage), typeof(MainWindow), new UIPropertyMetadata(null));

        public BitmapImage currentCloseDefault
        {
            get { return (BitmapImage)GetValue(currentCloseDefaultImage); }
            set { SetValue(currentCloseDefaultImage, value); }
        }

        public static readonly DependencyProperty currentCloseDefaultImage = DependencyProperty.Register("currentCloseDefault", typeof(BitmapImage), typeof(MainWindow), new UIPropertyMetadata(null));

        /// <summary>
        /// Created in the constructor and handed to WindowResizer and the pill, so it must exist
        /// before SetUpResizeHandles runs; every list, drag and file operation in this window goes
        /// through it.
        /// </summary>
        UxHandler uxHandler;
        GarlaTiaPill pill;
        /// <summary>
        /// Built with the window but connected only in Window_Loaded, after the UxHandler has been
        /// assigned as its file transfer interface.
        /// </summary>
        private ServiceHandler serviceHandler = new ServiceHandler();

        /// <summary>
        /// Holds the answer from the last DragEnter on the pickup text box. DragOver reuses it for
        /// the cursor effect and Drop acts only while it is true; DragLeave and a completed Drop
        /// reset it.
        /// </summary>
        private bool validDropInProgress = false;
        /// <summary>
        /// One dialog lives as long as the window, so the InitialDirectory written after each
        /// successful browse carries over to the next one.
        /// </summary>
        private System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();

        #endregion

        #region Variables Necessary For Resizing.

        /// <summary>
        /// Max sizes read from the window during construction, before UpdateMaxScreenSize can
        /// overwrite them; they come back whenever the window is not placed strictly inside the
        /// primary screen.
        /// </summary>
        double InitialMaxScreenWidth;
        double InitialMaxScreenHeight;

        /// <summary>
        /// Each button-state image is loaded once in SetUpControlButtons; focus changes, maximize
        /// and restore only reassign these references to the current* properties.
        /// </summary>
        private BitmapImage imMaximizeDefault;
        private BitmapImage imMaximizeNoFocus;
        private BitmapImage imMaximizeHover;
        private BitmapImage imMaximizeDown;

        private BitmapImage imRestoreDefault;
        private BitmapImage imRestoreNoFocus;
        private BitmapImage imRestoreHover;
        private BitmapImage imRestoreDown;

        private BitmapImage imMinimizeDefault;
        private BitmapImage imMinimizeNoFocus;

        private BitmapImage imCloseDefault;
        private BitmapImage imCloseNoFocus;

        #endregion

        #region MainScreenFileProcessingMemberVariables
        /// <summary>
        /// Kept in a field so the named mutex stays referenced while the window lives; a second
        /// process that creates the same name then learns it is not the first.
        /// </summary>
        private Mutex appMutex;
        /// <summary>
        /// Lets GoTransparent skip its first call, so the first focus loss after startup leaves the
        /// window opaque and only later losses fade it.
        /// </summary>
        private Boolean StartUpComplete = false;

        const String kNoFileSelectedRemoveMessage = "No files were selected.  Please select a file to remove.";
        const String kNoFilesSelectedSaveMessage = "No files were selected.  Please select a file to save.";

        /// <summary>
        /// Device ids that UxHandler reports as having opened the pickup zone text; its Count()
        /// feeds the Pickups label, and it is emptied on every pickup zone text notification.
        /// </summary>
        UniqueStringList mCurrentFileOpeners = new UniqueStringList();

        /// <summary>
        /// Per-list drag state. The valid*DropInProgress flags keep each DragEnter answer for
        /// DragOver, the *DragInProgress flags stop MouseMove from starting a second DoDragDrop
        /// while the button is still held, and the *LastSelectedBoxId fields hold the id of the row
        /// last picked, or empty once the selection is cleared.
        /// </summary>
        private Boolean validReceivedFileDropInProgress = false;
        private Boolean receivedFileDragInProgress = false;
        private String receivedFilesLastSelectedBoxId = String.Empty;

        private Boolean validPickupFileDropInProgress = false;
        private Boolean pickupFileDragInProgress = false;
        private String pickupFilesLastSelectedBoxId = String.Empty;

        #endregion

        /// <summary>
        /// Counts title-bar mouse moves made with the left button down while maximized;
        /// TitleBarMouseMove restores the window once the count reaches 5 and resets it on any
        /// other move.
        /// </summary>
        private short MouseMoveDebounceCounter = 0;

        public MainWindow()
        {
            // Opacity is set before InitializeComponent so the window never starts from the
            // Double.MinValue default.
            this.currentOpacity = OpacityVisible;
            bool aOnlyInstance = false;
            // The Local\ prefix limits the mutex name to the current session. The out flag is true
            // only when this call created the mutex; false means another process already holds the
            // name.
            this.appMutex = new System.Threading.Mutex(false, @"Local\com.pelrovex.garlatia", out aOnlyInstance);
            // When another instance exists, Shutdown asks the application to exit but does not
            // leave this constructor, so the rest of the setup still runs for this window.
            if (!aOnlyInstance)
            {
                // Already a running instance of the app so exit this one.
                App.Current.Shutdown();
            }

            // Creates the named elements from the window markup; SetUpResizeHandles reads the size
            // grips, which exist only after this call.
            InitializeComponent();

            SetUpControlButtons();

            // UxHandler has to be created before SetUpResizeHandles and the pill, because both
            // receive it.
            uxHandler = new UxHandler();
            SetUpResizeHandles();
            // Puts the window at the left edge with its bottom on the primary screen's full-screen
            // client height; with that height at 1040 and Height at 300, Top becomes 740.
            this.Left = 0;
            this.Top = SystemParameters.FullPrimaryScreenHeight - this.Height;
            this.pill = new GarlaTiaPill(this.uxHandler);
            // The pill starts at X 65535, far to the right of ordinary screens, until
            // UxHandler.SetWindowPosition places the two windows.
            this.pill.Left = 65535;
            uxHandler.SetWindowPosition(this, this.pill);

            // The max sizes are captured before UpdateMaxScreenSize runs. Left was just set to 0,
            // so the Left > 0 test fails on this first call and it writes these same captured
            // values back.
            this.InitialMaxScreenWidth = this.MaxWidth;
            this.InitialMaxScreenHeight = this.MaxHeight;
            UpdateMaxScreenSize();
        }

        /// <summary>
        /// The order is fixed: views are registered, data loaded, both lists filled and their
        /// callbacks attached, file events turned on, then the server connected. If InitializeData
        /// fails the method returns before any of that, leaving the lists empty and the server
        /// unconnected.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The busy cursor stays until the Arrow reset at the end of this method.
            this.Cursor = System.Windows.Input.Cursors.AppStarting;

            this.uxHandler.RegisterGarlaTiaViews(this, this.pill);

            if (!uxHandler.InitializeData())
            {
                return;
            }

            // Each list is filled from a snapshot before its Created, Changed and Removed handlers
            // are attached; later updates arrive only through those handlers.
            InitializePickupFileList();
            this.uxHandler.PickupFileItemCallbackCreated += new FileItem.FileItemCallback(OnPickupFileItemCallbackCreated);
            this.uxHandler.PickupFileItemCallbackChanged += new FileItem.FileItemCallback(OnPickupFileItemCallbackChanged);
            this.uxHandler.PickupFileItemCallbackRemoved += new FileItem.FileItemCallback(OnPickupFileItemCallbackRemoved);

            InitializeReceivedFileList();
            this.uxHandler.ReceivedFileItemCallbackCreated += new FileItem.FileItemCallback(OnReceivedFileItemCallbackCreated);
            this.uxHandler.ReceivedFileItemCallbackChanged += new FileItem.FileItemCallback(OnReceivedFileItemCallbackChanged);
            this.uxHandler.ReceivedFileItemCallbackRemoved += new FileItem.FileItemCallback(OnReceivedFileItemCallbackRemoved);

            this.uxHandler.PickupZoneTextChanged += new UxHandler.PickupZoneTextChangedHandler(this.OnUxHandlerPickupZoneTextChanged);
            this.uxHandler.PickupZoneNEOFileOpenTally += new UxHandler.PickupZoneNEOFileOpenTallyHandler(this.OnPickupZoneNEOFileOpenTally);

            // File events are turned on only after every handler above has been attached.
            uxHandler.EnableFileEvents(true);

            // LaunchRegistration and InitializeFavoritesControl catch their own errors, so this
            // catch sees failures from Connect, the event subscription and Activate; any of them
            // is logged and leads to the same shutdown path as a dropped connection.
            try
            {
                serviceHandler.fileTransferInterface = uxHandler;
                serviceHandler.Connect();
                // Subscribes only after Connect returns, so a failure inside Connect is handled by
                // the catch below and not by this event.
                serviceHandler.DroppedServerConnection += new DroppedServerConnectionDelegate(ServerDisconnectHandler);

                LaunchRegistration();
                InitializeFavoritesControl();

                this.Activate();
            }
            catch (Exception ex)
            {
                ClientLogging.Instance.LogException(ex);
                this.ServerDisconnectHandler();
            }

            this.Cursor = System.Windows.Input.Cursors.Arrow;

        }

        /// <summary>
        /// Loads every chrome-button image once through relative URIs. The starting current* images
        /// are the focused Maximize versions, which match a window that opens in Normal state.
        /// </summary>
        private void SetUpControlButtons() {

            this.imMinimizeDefault = new BitmapImage(new Uri(@".\Resources\Icons\minimize_default.png", UriKind.Relative));
            this.imMinimizeNoFocus = new BitmapImage(new Uri(@".\Resources\Icons\minimize_no_focus.png", UriKind.Relative));
            this.currentMinimizeDefault = this.imMinimizeDefault;

            this.imMaximizeDefault = new BitmapImage(new Uri(@".\Resources\Icons\maximize_default.png", UriKind.Relative));
            this.imMaximizeNoFocus = new BitmapImage(new Uri(@".\Resources\Icons\maximize_no_focus.png", UriKind.Relative));
            this.imRestoreDefault = new BitmapImage(new Uri(@".\Resources\Icons\restore_default.png", UriKind.Relative));
            this.imRestoreNoFocus = new BitmapImage(new Uri(@".\Resources\Icons\restore_no_focus.png", UriKind.Relative));
            this.currentMaxRestoreDefault = this.imMaximizeDefault;

            this.imMaximizeDown = new BitmapImage(new Uri(@".\Resources\Icons\maximize_dwn.png", UriKind.Relative));
            this.imRestoreDown = new BitmapImage(new Uri(@".\Resources\Icons\restore_down.png", UriKind.Relative));
            this.currentMaxRestoreDown = imMaximizeDown;

            this.imMaximizeHover = new BitmapImage(new Uri(@".\Resources\Icons\maximize_hover.png", UriKind.Relative));
            this.imRestoreHover = new BitmapImage(new Uri(@".\Resources\Icons\restore_hover.png", UriKind.Relative));
            this.currentMaxRestoreHover = imMaximizeHover;

            this.imCloseDefault = new BitmapImage(new Uri(@".\Resources\Icons\close_default.png", UriKind.Relative));
            this.imCloseNoFocus = new BitmapImage(new Uri(@".\Resources\Icons\close_no_focus.png", UriKind.Relative));
            this.currentCloseDefault = this.imCloseDefault;
        }

        /// <summary>
        /// Gives WindowResizer each of the eight edge and corner grips with its direction;
        /// CornerGrip is a second bottom-right handle that MaximizeScreen and TitleBarMouseClick
        /// hide while the window is maximized.
        /// </summary>
        private void SetUpResizeHandles() {

            WindowResizer windowResizer = new WindowResizer(this, uxHandler);
            windowResizer.addResizerRight(rightSizeGrip);
            windowResizer.addResizerLeft(leftSizeGrip);
            windowResizer.addResizerUp(topSizeGrip);
            windowResizer.addResizerDown(bottomSizeGrip);
            windowResizer.addResizerLeftUp(topLeftSizeGrip);
            windowResizer.addResizerRightUp(topRightSizeGrip);
            windowResizer.addResizerLeftDown(bottomLeftSizeGrip);
            windowResizer.addResizerRightDown(bottomRightSizeGrip);
            windowResizer.addResizerRightDown(CornerGrip);
        }

        /// <summary>
        /// Starts an external registration program if it exists under the machine-wide common
        /// application data folder. A missing file returns silently, and any failure, including one
        /// from the launch, is logged without showing the user anything.
        /// </summary>
        private void LaunchRegistration()
        {
            const string kRegistrationFilename = "Registration.exe";
            const string kRegistrationFolderName = "Fabrikam\\Registration\\";

            try
            {
                // The path joins the common application data folder, a fixed subfolder and the
                // program name with backslashes.
                string registrationPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    + "\\" + kRegistrationFolderName + kRegistrationFilename;

                if (!File.Exists(registrationPath))
                {
                    return;
                }

                FileUtils.LaunchFilePath(registrationPath);
            }
            catch (Exception ex)
            {
                ClientLogging.Instance.Log("Could not launch registration.");
                ClientLogging.Instance.LogException(ex);
            }
        }

        /// <summary>
        /// Closing the window hands control to UxHandler.CloseGarlaTia; ExitGarlaTia_Exit and
        /// ServerDisconnectHandler call the same method directly.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (uxHandler != null)
            {
                uxHandler.CloseGarlaTia();
            }
        }

        #region MainMenu_Event_Handlers

        /// <summary>
        /// Called from the service's DroppedServerConnection event and from the catch in
        /// Window_Loaded. On the UI thread it disables the window, file events and pill timer
        /// before the modal message, so nothing else reacts while the user reads it, and then
        /// closes through UxHandler.
        /// </summary>
        private void ServerDisconnectHandler()
        {
            // Every control's dispatcher is the window's UI thread; CheckAccess tells whether this
            // call is already on it.
            if (this.btnClearPickupZone.Dispatcher.CheckAccess())
            {
                this.IsEnabled = false;

                this.uxHandler.EnableFileEvents(false);
                this.uxHandler.EnablePillTimer(false);

                System.Windows.MessageBox.Show(this, "Can not connect to the Wireless Server." +
                    "\n" + "Launch the Wireless Server Utility and then restart NEO Share.", "NEO Share");

                this.uxHandler.CloseGarlaTia();
            }
            else
            {
                // Invoke blocks the calling thread until the dialog is dismissed and CloseGarlaTia
                // has run.
                this.btnClearPickupZone.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new DroppedServerConnectionDelegate(ServerDisconnectHandler));
            }
        }

        /// <summary>
        /// Clicking on the Red bar or Footer opens up the right window. Here We are handling the Footer Event.
        /// </summary>
        private void StatusBar_Clicked(object sender, MouseButtonEventArgs e)
        {
            // Clicks are ignored while UxHandler reports a resize in progress, so releasing a
            // resize grip over the footer does not switch views.
            if (!uxHandler.ResizingInProgress)
            {
                this.uxHandler.SwitchGarlaTiaView();
            }
        }

        /// <summary>
        /// Gaining focus stops the pill timer and undoes any fading.
        /// </summary>
        private void Window_GotFocus(object sender, EventArgs e)
        {
            this.uxHandler.EnablePillTimer(false);
            this.ReturnFromTransparent();
        }

        /// <summary>
        /// The handlers that open dialogs clear MainScreenCanGoTransparent and set it again when
        /// done, so the window does not fade while one of its own dialogs has focus.
        /// </summary>
        private void Window_LostFocus(object sender, EventArgs e)
        {
            if (this.uxHandler.MainScreenCanGoTransparent)
            {
                this.uxHandler.EnablePillTimer(true);
                this.GoTransparent();
            }
        }

        /// <summary>
        /// The first call only marks startup as complete. Later calls fade the window to 0.6 and
        /// switch each chrome button to its no-focus image, using the Restore image when maximized
        /// and the Maximize image otherwise.
        /// </summary>
        public void GoTransparent()
        {

            if (!this.StartUpComplete)
            {
                this.StartUpComplete = true;
            }
            else
            {
                currentOpacity = OpacityTransparent;

                if (this.WindowState == WindowState.Maximized)
                {
                    this.currentMaxRestoreDefault = imRestoreNoFocus;
                }
                else
                {
                    this.currentMaxRestoreDefault = imMaximizeNoFocus;
                }

                this.currentMinimizeDefault = imMinimizeNoFocus;
                this.currentCloseDefault = imCloseNoFocus;

            }
        }

        /// <summary>
        /// Hides the about box, restores full opacity and puts the focused images back, picking
        /// Restore or Maximize from the window state as GoTransparent does.
        /// </summary>
        public void ReturnFromTransparent()
        {
            this.uxHandler.ShowAboutBox(false);
            this.currentOpacity = OpacityVisible;

            if (this.WindowState == WindowState.Maximized)
            {
                this.currentMaxRestoreDefault = imRestoreDefault;
            }
            else
            {
                this.currentMaxRestoreDefault = imMaximizeDefault;
            }

            this.currentMinimizeDefault = imMinimizeDefault;
            this.currentCloseDefault = imCloseDefault;

        }

        private void ExitGarlaTia_Exit(object sender, RoutedEventArgs e)
        {
            this.uxHandler.CloseGarlaTia();
        }

        /// <summary>
        /// Opens the preferences dialog and applies its result. It acts only on the UI thread;
        /// called from another thread it does nothing.
        /// </summary>
        public void EditPreferences_Click(object sender, RoutedEventArgs e)
        {
            if (this.btnBrowsePickupFile.Dispatcher.CheckAccess())
            {
                this.uxHandler.MainScreenCanGoTransparent = false;

                // The warning comes before the dialog, which still opens so the user can choose a
                // new location.
                if (!this.uxHandler.ValidateFileDataLocations())
                {
                    this.uxHandler.ShowError("The file locations path is not available. Please select a new one or re-connect the configured one.");
                }

                // previousHideFilenames is read before the dialog edits the same PreferencesData
                // object, so the comparison below tells whether the user changed that setting.
                PreferencesData preferences = new PreferencesData();
                bool previousHideFilenames = preferences.HideFilenames;
                Preferences preferencesWindow = new Preferences(preferences);
                if (preferencesWindow.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    preferences.SavePreferences();
                    // When LoadPreferences returns true, both lists are rebuilt with file events
                    // turned off around the rebuild; when it returns false, a change to
                    // HideFilenames alone rebuilds only the received list.
                    if (this.uxHandler.LoadPreferences())
                    {
                        uxHandler.EnableFileEvents(false);
                        InitializePickupFileList();
                        InitializeReceivedFileList();
                        uxHandler.EnableFileEvents(true);
                    }
                    else if (previousHideFilenames != preferences.HideFilenames)
                    {
                        InitializeReceivedFileList();
                    }
                }
                else
                {
                    // After a cancelled dialog the data location is checked again; if it still
                    // cannot be reached, the path is logged and the application shuts down.
                    if (!this.uxHandler.ValidateFileDataLocations())
                    {
                        this.uxHandler.ShowError("NEO Share must shutdown as the data file path is not available.");

                        ClientLogging.Instance.Log("Inaccessible data path: " + preferences.WorkingDirectory);

                        App.Current.Shutdown();
                    }
                }

                // Fading is allowed again whichever branch ran.
                this.uxHandler.MainScreenCanGoTransparent = true;
            }
        }


        private void AboutBox_Click(object sender, RoutedEventArgs e)
        {
            this.uxHandler.ShowAboutBox(true);
        }

        /// <summary>
        /// The guide is looked up in the process working directory, which is what
        /// Directory.GetCurrentDirectory returns and need not be the program's folder. A missing
        /// file and a failed launch each show an error; only the launch failure is also logged.
        /// </summary>
        private void HelpUsingGarlaTia_Click(object sender, RoutedEventArgs e)
        {
            string helpPath = System.IO.Directory.GetCurrentDirectory() + "\\Using NEO Share.pdf";

            if (System.IO.File.Exists(helpPath))
            {
                try
                {
                    FileUtils.LaunchFilePath(helpPath);
                }
                catch (Exception filelaunchException)
                {
                    string message = "The help file could not be opened." + Environment.NewLine +
                                     "You may need to install Acrobat Reader, which can be found at: http://get.adobe.com/reader/" + Environment.NewLine +
                                     Environment.NewLine +
                                     "Error: " + filelaunchException.Message;
                    this.uxHandler.ShowError(message);

                    ClientLogging.Instance.Log(message);
                    ClientLogging.Instance.LogException(filelaunchException);
                }
            }
            else
            {
                this.uxHandler.ShowError("The getting started guide could not be found.");
            }

        }

        /// <summary>
        /// Same lookup and error handling as HelpUsingGarlaTia_Click, for the lessons guide.
        /// </summary>
        private void HelpUsingWriteOnLessons_Click(object sender, RoutedEventArgs e)
        {
            string helpPath = System.IO.Directory.GetCurrentDirectory() + "\\Using Write On Lessons.pdf";

            if (System.IO.File.Exists(helpPath))
            {
                try
                {
                    FileUtils.LaunchFilePath(helpPath);
                }
                catch (Exception filelaunchException)
                {
                    string message = "The help file could not be opened." + Environment.NewLine +
                                     "You may need to install Acrobat Reader, which can be found at: http://get.adobe.com/reader/" + Environment.NewLine +
                                     Environment.NewLine +
                                     "Error: " + filelaunchException.Message;

                    this.uxHandler.ShowError(message);

                    ClientLogging.Instance.Log(message);
                    ClientLogging.Instance.LogException(filelaunchException);
                }
            }
            else
            {
                this.uxHandler.ShowError("The Using Write On! Lessons with NEO Share document could not be found.");
            }

        }

        #endregion

        #region PickupZone_Event_Handlers

        /// <summary>
        /// Every keystroke pushes the box text into UxHandler. If UxHandler reports it back through
        /// PickupZoneTextChanged, OnUxHandlerPickupZoneTextChanged assigns the box only when the
        /// text differs, so the two do not keep setting each other.
        /// </summary>
        private void txtPickupZone_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.uxHandler.PickupZoneText = this.txtPickupZone.Text;
        }

        /// <summary>
        /// The prompt label lies over the text box; a click on it moves focus to the box.
        /// </summary>
        private void lblPickupZonePrompt_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.txtPickupZone.Focus();
        }

        /// <summary>
        /// UxHandler decides whether the dragged data is acceptable, and the answer is cached for
        /// DragOver and Drop. Marking the event handled keeps the TextBox's own text-drag handling
        /// out of the way.
        /// </summary>
        private void txtPickupZone_DragEnter(object sender, DragEventArgs e)
        {
            this.txtPickupZone.Focus();

            this.Activate();
            if (this.uxHandler.PickupZone_DragEnter(sender, e))
            {
                this.validDropInProgress = true;
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                this.validDropInProgress = false;
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// DragOver fires again and again as the pointer moves; it repeats the cached DragEnter
        /// answer without asking UxHandler again.
        /// </summary>
        private void txtPickupZone_DragOver(object sender, DragEventArgs e)
        {
            this.txtPickupZone.Focus();

            this.Activate();

            if (validDropInProgress)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Acts only when the preceding DragEnter accepted the data; otherwise the drop has no
        /// effect here.
        /// </summary>
        private void txtPickupZone_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (validDropInProgress)
                {
                    this.validDropInProgress = false;

                    // Read before the drop is applied, because PickupZone_Drop changes the text;
                    // it decides whether to scroll to the end afterwards.
                    bool hasExistingPickupText = this.uxHandler.PickupZoneText.Length > 0;

                    // Hides the empty-zone prompt at once; OnUxHandlerPickupZoneTextChanged also
                    // sets it from the final text length.
                    this.lblPickupZonePrompt.Visibility = Visibility.Hidden;

                    this.uxHandler.PickupZone_Drop(sender, e);

                    this.txtPickupZone.Focus();

                    this.Activate();

                    e.Handled = true;

                    if (hasExistingPickupText)
                    {
                        //Move the focus to the last lines in the display.
                        this.txtPickupZone.ScrollToEnd();

                        //move the position to the last character in the textbox.
                        this.txtPickupZone.SelectionStart = this.txtPickupZone.Text.Length;
                    }
                }
            }
            catch (Exception ex)
            {
                uxHandler.ShowError("Unable to add text to the Pickup Zone: " + Environment.NewLine + ex.Message);
                ClientLogging.Instance.LogException(ex);
            }
        }

        /// <summary>
        /// Leaving the box cancels the cached answer, so a later drop without a fresh DragEnter is
        /// ignored.
        /// </summary>
        private void txtPickupZone_DragLeave(object sender, DragEventArgs e)
        {
            validDropInProgress = false;
            e.Handled = true;
        }

        /// <summary>
        /// Records a device that opened the pickup zone text and redraws the tally. Off the UI
        /// thread it calls itself again there with the same device id, blocking the caller until
        /// that finishes.
        /// </summary>
        private void OnPickupZoneNEOFileOpenTally(string deviceId)
        {
            if (this.txtPickupZone.Dispatcher.CheckAccess())
            {
                mCurrentFileOpeners.Add(deviceId);
                RedrawPickupZoneFileOpenTally();
            }
            else
            {
                this.txtPickupZone.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new UxHandler.PickupZoneNEOFileOpenTallyHandler(OnPickupZoneNEOFileOpenTally), deviceId);
            }
        }

        /// <summary>
        /// Shows the count from mCurrentFileOpeners; three recorded ids give "Pickups: 3".
        /// </summary>
        private void RedrawPickupZoneFileOpenTally()
        {
            this.txtPickZoneCount.Content = "Pickups: " + mCurrentFileOpeners.Count().ToString();
        }

        /// <summary>
        /// Brings the box in line with UxHandler's text, shows the prompt only when the box is
        /// empty, and resets the pickup tally to zero. The tally is reset on every notification,
        /// even when the text already matched.
        /// </summary>
        private void OnUxHandlerPickupZoneTextChanged()
        {
            if (this.txtPickupZone.Dispatcher.CheckAccess())
            {
                string backgroundText = uxHandler.PickupZoneText;

                // CompareTo is culture-sensitive. The text is assigned only when the comparison
                // reports a difference, which avoids another TextChanged round trip for identical
                // text.
                if (backgroundText.CompareTo(this.txtPickupZone.Text) != 0)
                {
                    this.txtPickupZone.Text = backgroundText;
                }

                if (this.txtPickupZone.Text.Length == 0)
                {
                    this.lblPickupZonePrompt.Visibility = Visibility.Visible;
                } 
                else
                {
                    this.lblPickupZonePrompt.Visibility = Visibility.Hidden;
                }

                mCurrentFileOpeners.Clear();
                RedrawPickupZoneFileOpenTally();
            }
            else
            {
                this.txtPickupZone.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new UxHandler.PickupZoneTextChangedHandler(OnUxHandlerPickupZoneTextChanged));
            }
        }


        private void UpdateEditMenuItems()
        {
        }

        #endregion

        #region Clear_Event_Handlers

        /// <summary>
        /// The text box itself is not assigned here; in this window only
        /// OnUxHandlerPickupZoneTextChanged writes UxHandler's text into it.
        /// </summary>
        private void btnClearPickupZone_Click(object sender, RoutedEventArgs e)
        {
            this.uxHandler.PickupZoneText = String.Empty;
            this.txtPickupZone.Focus();
        }

        #endregion


        /// <summary>
        /// Shared by the add and change paths. The id copied here is what
        /// GetReceivedFileCustomCheckBox and GetPickupFileCustomCheckBox match on later, and
        /// Filename is the property both lists sort by.
        /// </summary>
        private void CopyFileItemIntoCustomCheckbox(FileItem item, CustomCheckBox box)
        {
            box.Id = item.id;
            box.Filename = item.FilenameDisplay();
            box.FileIsAvailable = item.IsAvailable;
            box.FileExists = item.Exists;
        }

        #region FilesReceived_Event_Handlers

        /// <summary>
        /// Rebuilds the received list from UxHandler's current snapshot. Items are added without
        /// tidying, and the sort and select-all update run once at the end.
        /// </summary>
        private void InitializeReceivedFileList()
        {

            this.lstReceivedFiles.Items.Clear();

            List<FileItem> receivedFiles = uxHandler.GetReceivedFilesList();
            foreach (FileItem item in receivedFiles)
            {
                AddReceivedFileItem(item, false);
            }

            TidyUpReceivedFileItems();
        }

        private void AddReceivedFileItem(FileItem item)
        {
            AddReceivedFileItem(item, true);
        }

        /// <summary>
        /// Builds one row for a received file. Received rows hide the availability column, unlike
        /// pickup rows, and in anonymous mode the display name is replaced after the copy. withTidy
        /// is false during bulk loads so the sort and select-all update run only once.
        /// </summary>
        private void AddReceivedFileItem(FileItem item, bool withTidy)
        {
            CustomCheckBox box = new CustomCheckBox();
            box.HideAvailabilityColumn();
            CopyFileItemIntoCustomCheckbox(item, box);

            if (uxHandler.AnonymousMode)
            {
                box.Filename = item.AnonymousName;
            }

            box.ItemCheckboxEvent_Click += new CustomCheckBox.CustomCheckboxEvent(ReceivedFileItemCheckboxEvent_Click);
            this.lstReceivedFiles.Items.Add(box);

            if (withTidy)
            {
                TidyUpReceivedFileItems();
            }
        }

        private void TidyUpReceivedFileItems()
        {
            // Sorts the rows by their Filename property in ascending order, then recomputes the
            // select-all box.
            lstReceivedFiles.Items.SortDescriptions.Add(new SortDescription("Filename", ListSortDirection.Ascending));
            UpdateReceivedFileCheckAllStatus();
        }

        /// <summary>
        /// UxHandler may raise this on another thread; Invoke reruns the same method on the UI
        /// thread with the same item and blocks the caller until the row has been added.
        /// </summary>
        private void OnReceivedFileItemCallbackCreated(FileItem item)
        {
            if (this.lstReceivedFiles.Dispatcher.CheckAccess())
            {
                AddReceivedFileItem(item);
            }
            else
            {
                this.lstReceivedFiles.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new FileItem.FileItemCallback(OnReceivedFileItemCallbackCreated), item);

            }
        }

        private void OnReceivedFileItemCallbackChanged(FileItem item)
        {
            if (this.lstReceivedFiles.Dispatcher.CheckAccess())
            {
                // The box is looked up by id. GetReceivedFileCustomCheckBox returns null when no
                // box has that id, and a change for an id that is not listed is ignored.
                CustomCheckBox box = GetReceivedFileCustomCheckBox(item);
                if (box != null)
                {
                    CopyFileItemIntoCustomCheckbox(item, box);
                    // As when the box was added, anonymous mode keeps the student's file name
                    // hidden.
                    if (uxHandler.AnonymousMode)
                    {
                        box.Filename = item.AnonymousName;
                    }
                }
            }
            else
            {
                this.lstReceivedFiles.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new FileItem.FileItemCallback(OnReceivedFileItemCallbackChanged), item);
            }
        }

        /// <summary>
        /// A removal for an id that is not listed does nothing. Otherwise the row is removed and
        /// select-all is recomputed, since the removed row may have been the only one that
        /// differed.
        /// </summary>
        private void OnReceivedFileItemCallbackRemoved(FileItem item)
        {
            if (this.lstReceivedFiles.Dispatcher.CheckAccess())
            {
                CustomCheckBox box = GetReceivedFileCustomCheckBox(item);
                if (box != null)
                {
                    this.lstReceivedFiles.Items.Remove(box);
                    UpdateReceivedFileCheckAllStatus();
                }
            }
            else
            {
                this.lstReceivedFiles.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new FileItem.FileItemCallback(OnReceivedFileItemCallbackRemoved), item);
            }
        }

        /// <summary>
        /// Collects the ids of rows whose checkbox is exactly true and asks UxHandler to archive
        /// them. An empty list does nothing; if rows exist but none is checked, the no-selection
        /// message is shown.
        /// </summary>
        private void btnArchiveReceivedFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (lstReceivedFiles.Items.Count != 0)
                {
                    this.Cursor = System.Windows.Input.Cursors.Wait;

                    List<string> fileIds = new List<string>();
                    foreach (CustomCheckBox item in lstReceivedFiles.Items)
                    {
                        bool? isChecked = item.IsChecked;
                        // A null (indeterminate) row counts as not checked.
                        bool isItemChecked = isChecked == true;
                        if (isItemChecked)
                        {
                            fileIds.Add(item.Id);
                        }
                    }

                    if (fileIds.Count == 0)
                    {
                        uxHandler.ShowError(kNoFilesSelectedSaveMessage);
                    }
                    else
                    {
                        uxHandler.ArchiveReceivedFiles(fileIds);

                        UpdateReceivedFileCheckAllStatus();
                    }
                }
            }
            catch (Exception ex)
            {
                this.uxHandler.ShowError("Error encountered attempting to Save Received Files: " + Environment.NewLine + ex.Message);
                ClientLogging.Instance.LogException(ex);
            }

            // Reached both after success and after a caught error, so the wait cursor does not
            // stay on.
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }


        /// <summary>
        /// Scans the rows in order and returns the first one with the item's id, or null when no
        /// row has it.
        /// </summary>
        private CustomCheckBox GetReceivedFileCustomCheckBox(FileItem item)
        {
            CustomCheckBox customBox = null;
            foreach (CustomCheckBox box in lstReceivedFiles.Items)
            {
                if (item.id == box.Id)
                {
                    customBox = box;
                    break;
                }
            }

            return customBox;
        }

        /// <summary>
        /// Removes the checked received files after UxHandler's delete check, with fading turned
        /// off for the duration.
        /// </summary>
        private void btnRemoveReceivedFile_Click(object sender, RoutedEventArgs e)
        {
            this.uxHandler.MainScreenCanGoTransparent = false;
            try
            {
                bool? fileCheckAllStatus = this.chkReceivedFilesSelectAll.IsChecked;
                // Uses the select-all box as a summary: true or null means at least one row is
                // checked, false means none. For example, three rows with one checked leave
                // select-all null, so removal goes ahead with that one id.
                bool canRemoveFiles = lstReceivedFiles.Items.Count != 0 && (fileCheckAllStatus == true || fileCheckAllStatus == null);
                if (canRemoveFiles)
                {
                    this.Cursor = System.Windows.Input.Cursors.Wait;

                    List<string> fileIds = new List<string>();
                    foreach (CustomCheckBox item in this.lstReceivedFiles.Items)
                    {
                        bool? isChecked = item.IsChecked;
                        bool isItemChecked = isChecked == true;
                        if (isItemChecked)
                        {
                            fileIds.Add(item.Id);
                        }
                    }

                    // UxHandler receives the number of files and decides whether removal goes
                    // ahead; only then are the ids passed on.
                    bool canDelete = this.uxHandler.CheckandValidateDeletePref(fileIds.Count);
                    if (canDelete)
                    {
                        this.Cursor = System.Windows.Input.Cursors.Wait;
                        uxHandler.RemoveReceivedFiles(fileIds);
                    }
                }
                else
                {
                    this.uxHandler.ShowError(kNoFileSelectedRemoveMessage);
                }
            }
            catch (Exception ex)
            {
                this.uxHandler.ShowError("Error encountered attempting to Remove Received Files: " + Environment.NewLine + ex.Message);
                ClientLogging.Instance.LogException(ex);
            }

            this.Cursor = System.Windows.Input.Cursors.Arrow;
            this.uxHandler.MainScreenCanGoTransparent = true;
        }

        /// <summary>
        /// As in the pickup zone, UxHandler judges the data once at entry and the answer is cached
        /// for DragOver.
        /// </summary>
        private void lstReceivedFiles_DragEnter(object sender, DragEventArgs e)
        {
            this.lstReceivedFiles.Focus();

            this.Activate();

            validReceivedFileDropInProgress = uxHandler.ReceivedFiles_DragEnter(sender, e);

            if (validReceivedFileDropInProgress)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void lstReceivedFiles_DragOver(object sender, DragEventArgs e)
        {
            this.lstReceivedFiles.Focus();

            this.Activate();

            if (validReceivedFileDropInProgress)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Unlike the pickup text box, Drop does not check the cached flag; every drop goes to
        /// UxHandler.ReceivedFiles_Drop, and errors are shown and logged.
        /// </summary>
        private void lstReceivedFiles_Drop(object sender, DragEventArgs e)
        {
            this.lstReceivedFiles.Focus();

            this.Activate();

            try
            {
                this.Cursor = System.Windows.Input.Cursors.Wait;

                uxHandler.ReceivedFiles_Drop(sender, e);

            }
            catch (Exception ex)
            {
                this.uxHandler.ShowError("Error encountered attempting to Add Received Files: " + Environment.NewLine + ex.Message);
                ClientLogging.Instance.LogException(ex);
            }

            this.Cursor = System.Windows.Input.Cursors.Arrow;
            e.Handled = true;
        }

        /// <summary>
        /// Opens the remembered row's file only when an id is remembered and exactly one row is
        /// selected.
        /// </summary>
        private void ReceivedFiles_DoubleClicked(object sender, MouseButtonEventArgs e)
        {
            try
            {

                if (this.receivedFilesLastSelectedBoxId != string.Empty && this.lstReceivedFiles.SelectedItems.Count == 1)
                {
                    uxHandler.LaunchTextFile(this.receivedFilesLastSelectedBoxId);
                }
            }
            catch (Exception ex)
            {
                this.uxHandler.ShowError("Error encountered attempting to Open a Received File: " + Environment.NewLine + ex.Message);
                ClientLogging.Instance.LogException(ex);
            }
        }

        /// <summary>
        /// Remembers the first newly selected row, clears the drag flag so a drag can start from
        /// it, and asks UxHandler to validate that id. A later selection overwrites the id.
        /// </summary>
        private void lstReceivedFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                CustomCheckBox cb = e.AddedItems[0] as CustomCheckBox;

                if (cb != null)
                {
                    this.receivedFileDragInProgress = false;
                    this.receivedFilesLastSelectedBoxId = cb.Id;
                    this.uxHandler.ValidatePickupFileExistance(cb.Id);
                }
            }

        }

        /// <summary>
        /// Starts a drag when the left button is down over exactly one selected row. The data
        /// carries the file's text in the plain text format and its path in UxHandler's
        /// received-file format, so a target in this window can tell where it came from.
        /// </summary>
        private void lstReceivedFiles_MouseMove(object sender, MouseEventArgs e)
        {

            if (e.LeftButton == MouseButtonState.Pressed && this.lstReceivedFiles.SelectedItems.Count == 1)
            {

                try
                {
                    // Without this check, each further move with the button held would start
                    // another drag.
                    if (this.receivedFileDragInProgress)
                    {
                        return;
                    }

                    DataObject dataObject = new DataObject();
                    String path = String.Empty;

                    String text = String.Empty;

                    // An id that UxHandler cannot resolve gives an empty path, and no drag starts.
                    path = uxHandler.GetItemFullPath(receivedFilesLastSelectedBoxId);

                    if (String.IsNullOrEmpty(path))
                    {
                        return;
                    }

                    // Encoding.Default depends on the runtime: the system's active code page on
                    // .NET Framework, UTF-8 on .NET Core and later.
                    text = File.ReadAllText(path, System.Text.Encoding.Default);
                    dataObject.SetData(DataFormats.Text, text);
                    dataObject.SetData(UxHandler.kReceivedFileDragFormat, path);
                    // DoDragDrop does not return until the drop completes or is cancelled.
                    // Afterwards the selection is cleared and the flag set, so moves with the
                    // button still held do not restart the drag.
                    DragDrop.DoDragDrop(this.lstReceivedFiles, dataObject, DragDropEffects.Copy);
                    ClearReceivedFilesSelectionState();
                    this.receivedFileDragInProgress = true;
                }
                catch (Exception ex)
                {
                    uxHandler.ShowError("Error encountered attempting to drag a Received Files: " + Environment.NewLine + ex.Message);
                    ClientLogging.Instance.LogException(ex);
                }
            }
            else
            {
                // Releasing the button, or having anything other than one selected row, clears the
                // flag for the next drag.
                this.receivedFileDragInProgress = false;
            }
        }

        /// <summary>
        /// Clearing the selection on each press, release and key release leaves no row selected, so
        /// clicking the same row again still raises SelectionChanged and refreshes the remembered
        /// id.
        /// </summary>
        private void lstReceivedFiles_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ClearReceivedFilesSelectionState();
        }

        private void lstReceivedFiles_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ClearReceivedFilesSelectionState();
        }

        private void lstReceivedFiles_KeyUp(object sender, KeyEventArgs e)
        {
            ClearReceivedFilesSelectionState();
            e.Handled = true;
        }

        /// <summary>
        /// Clears both the list's selection and the remembered id, so double-click and drag both
        /// need a fresh selection.
        /// </summary>
        private void ClearReceivedFilesSelectionState()
        {
            this.lstReceivedFiles.SelectedItem = null;
            this.receivedFilesLastSelectedBoxId = String.Empty;
        }

        /// <summary>
        /// Reads the select-all box's new state and applies it to every row. Null is treated as
        /// false, and false while the rows are mixed becomes true, so a click on a mixed box checks
        /// everything. For example, rows true and false show null, the click turns the box false,
        /// the rows are mixed, and all become true. With every row true, the click gives false and
        /// all rows are unchecked.
        /// </summary>
        private void chkReceivedFilesSelectAll_Click(object sender, RoutedEventArgs e)
        {
            bool? check = this.chkReceivedFilesSelectAll.IsChecked;

            check = check == null ? false : check;

            if (!(bool)check)
            {
                bool? currentStatus = this.ReceivedFileCheckAllStatus();

                if (currentStatus == null)
                    check = true;
            }

            foreach (CustomCheckBox item in this.lstReceivedFiles.Items)
            {
                item.IsChecked = check;
            }

            this.chkReceivedFilesSelectAll.IsChecked = check;
        }

        private void ReceivedFileItemCheckboxEvent_Click(object sender, EventArgs e)
        {
            UpdateReceivedFileCheckAllStatus();
        }

        /// <summary>
        /// Called after each add, remove, archive and row click, so the select-all box keeps
        /// summarising the rows.
        /// </summary>
        private void UpdateReceivedFileCheckAllStatus()
        {
            this.chkReceivedFilesSelectAll.IsChecked = this.ReceivedFileCheckAllStatus();
        }

        /// <summary>
        /// Returns false for an empty list, the shared state when all rows agree, and null as soon
        /// as two rows differ. For example, true and true give true, while true and false give
        /// null. A row whose own state is null leaves the result null, so the next row sets it
        /// again.
        /// </summary>
        private bool? ReceivedFileCheckAllStatus()
        {
            bool? retVal = false;

            if (this.lstReceivedFiles.Items.Count > 0)
            {
                retVal = null;

                foreach (CustomCheckBox item in this.lstReceivedFiles.Items)
                {
                    if (retVal == null)
                    {
                        retVal = item.IsChecked;
                    }
                    else
                    {
                        if (retVal != item.IsChecked)
                        {
                            retVal = null;
                            break;
                        }
                    }
                }
            }

            return retVal;
        }

        #endregion

        #region PickupFiles_Event_Handlers

        /// <summary>
        /// Same rebuild as InitializeReceivedFileList, for the pickup list.
        /// </summary>
        private void InitializePickupFileList()
        {
            lstPickupFiles.Items.Clear();

            List<FileItem> pickupFiles = uxHandler.GetPickupFilesList();

            foreach (FileItem item in pickupFiles)
            {
                AddPickupFileItem(item, false);
            }

            TidyUpPickupFileItems();
        }

        /// <summary>
        /// Opens the remembered pickup row's file under the same conditions as
        /// ReceivedFiles_DoubleClicked.
        /// </summary>
        private void PickupFiles_DoubleClicked(object sender, MouseButtonEventArgs e)
        {

            if (this.pickupFilesLastSelectedBoxId != string.Empty && this.lstPickupFiles.SelectedItems.Count == 1)
            {
                try
                {
                    this.uxHandler.LaunchTextFile(this.pickupFilesLastSelectedBoxId);
                }
                catch (Exception ex)
                {
                    this.uxHandler.ShowError("Error encountered attempting to Open a File for Pickup: " + Environment.NewLine + ex.Message);
                    ClientLogging.Instance.LogException(ex);
                }
            }
        }

        private void AddPickupFileItem(FileItem item)
        {
            AddPickupFileItem(item, true);
        }

        /// <summary>
        /// Pickup rows keep the availability column and also subscribe to its click, which passes
        /// the new availability on to UxHandler.
        /// </summary>
        private void AddPickupFileItem(FileItem item, bool withTidy)
        {
            CustomCheckBox box = new CustomCheckBox();
            CopyFileItemIntoCustomCheckbox(item, box);

            box.FileAvailableEvent_Click += new CustomCheckBox.CustomCheckboxEvent(PickupFileAvailableEvent_Click);
            box.ItemCheckboxEvent_Click += new CustomCheckBox.CustomCheckboxEvent(PickupFileItemCheckboxEvent_Click);

            lstPickupFiles.Items.Add(box);

            if (withTidy)
            {
                TidyUpPickupFileItems();
            }
        }

        /// <summary>
        /// Sorts the pickup rows by Filename and refreshes their select-all box, as
        /// TidyUpReceivedFileItems does for received files.
        /// </summary>
        private void TidyUpPickupFileItems()
        {
            lstPickupFiles.Items.SortDescriptions.Add(new SortDescription("Filename", ListSortDirection.Ascending));
            UpdatePickupFilesCheckAllStatus();
        }

        /// <summary>
        /// Logs each created item's name before moving to the UI thread; when the call has to move,
        /// the rerun on the UI thread logs the name a second time.
        /// </summary>
        private void OnPickupFileItemCallbackCreated(FileItem item)
        {
            ClientLogging.Instance.Log("OnPickupFileItemCallbackCreated: " + item.Filename);

            if (lstPickupFiles.Dispatcher.CheckAccess())
            {
                AddPickupFileItem(item);
            }
            else
            {
                lstPickupFiles.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new FileItem.FileItemCallback(OnPickupFileItemCallbackCreated), item);
            }

        }

        private void PickupFileAvailableEvent_Click(object sender, EventArgs e)
        {
            // Only rows raise this event, and any other sender is ignored. UxHandler receives the
            // row's FileIsAvailable value as it stands after the click.
            CustomCheckBox box = sender as CustomCheckBox;

            if (box == null)
                return;

            uxHandler.ChangePickupFileAvailability(box.Id, box.FileIsAvailable);
        }

        private void chkPickupFilesSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            return;
        }

        private void chkPickupFilesSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            return;
        }

        /// <summary>
        /// Same select-all rule as chkReceivedFilesSelectAll_Click; Handled is left false so the
        /// click keeps routing.
        /// </summary>
        private void chkPickupFilesSelectAll_Click(object sender, RoutedEventArgs e)
        {
            bool? check = this.chkPickupFilesSelectAll.IsChecked;

            check = check == null ? false : check;

            if (!(bool)check)
            {
                bool? currentStatus = this.PickupFilesCheckAllStatus();

                if (currentStatus == null)
                    check = true;
            }

            foreach (CustomCheckBox item in this.lstPickupFiles.Items)
            {
                item.IsChecked = check;
            }

            this.chkPickupFilesSelectAll.IsChecked = check;

            e.Handled = false;
        }

        private void PickupFileItemCheckboxEvent_Click(object sender, EventArgs e)
        {
            UpdatePickupFilesCheckAllStatus();
        }

        private void UpdatePickupFilesCheckAllStatus()
        {
            this.chkPickupFilesSelectAll.IsChecked = this.PickupFilesCheckAllStatus();
        }

        /// <summary>
        /// Same rule as ReceivedFileCheckAllStatus: false when empty, the shared state, or null
        /// when mixed.
        /// </summary>
        private bool? PickupFilesCheckAllStatus()
        {
            bool? retVal = false;

            if (this.lstPickupFiles.Items.Count > 0)
            {
                retVal = null;

                foreach (CustomCheckBox item in this.lstPickupFiles.Items)
                {
                    if (retVal == null)
                    {
                        retVal = item.IsChecked;
                    }
                    else
                    {
                        if (retVal != item.IsChecked)
                        {
                            retVal = null;
                            break;
                        }
                    }
                }
            }

            return retVal;
        }

        private void OnPickupFileItemCallbackChanged(FileItem item)
        {
            if (lstPickupFiles.Dispatcher.CheckAccess())
            {
                // Unlike the received list, a change here copies the item as it is, with no
                // anonymous-name substitution.
                CustomCheckBox box = GetPickupFileCustomCheckBox(item);
                // A change for an id that is not listed is ignored.
                if (box != null)
                    CopyFileItemIntoCustomCheckbox(item, box);
            }
            else
            {
                lstPickupFiles.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new FileItem.FileItemCallback(OnPickupFileItemCallbackChanged), item);
            }
        }

        /// <summary>
        /// Same as OnReceivedFileItemCallbackRemoved: ids that are not listed are ignored, and
        /// select-all is recomputed after a removal.
        /// </summary>
        private void OnPickupFileItemCallbackRemoved(FileItem item)
        {
            if (lstPickupFiles.Dispatcher.CheckAccess())
            {
                CustomCheckBox box = GetPickupFileCustomCheckBox(item);
                if (box != null)
                {
                    lstPickupFiles.Items.Remove(box);
                    UpdatePickupFilesCheckAllStatus();
                }
            }
            else
            {
                lstPickupFiles.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new FileItem.FileItemCallback(OnPickupFileItemCallbackRemoved), item);
            }
        }

        /// <summary>
        /// Scans the pickup rows in order and returns the first one with the item's id, or null
        /// when no row has it.
        /// </summary>
        private CustomCheckBox GetPickupFileCustomCheckBox(FileItem item)
        {
            CustomCheckBox customBox = null;

            foreach (CustomCheckBox box in lstPickupFiles.Items)
            {
                if (item.id == box.Id)
                {
                    customBox = box;
                    break;
                }
            }

            return customBox;
        }

        /// <summary>
        /// Same flow as btnRemoveReceivedFile_Click, ending in UxHandler.RemovePickupFiles.
        /// </summary>
        private void btnRemovePickupFile_Click(object sender, RoutedEventArgs e)
        {

            this.uxHandler.MainScreenCanGoTransparent = false;

            try
            {
                bool? fileCheckAllStatus = this.chkPickupFilesSelectAll.IsChecked;
                bool canRemoveFiles = lstPickupFiles.Items.Count != 0 && (fileCheckAllStatus == true || fileCheckAllStatus == null);
                if (canRemoveFiles)
                {
                    this.Cursor = System.Windows.Input.Cursors.Wait;

                    List<string> fileIds = new List<string>();
                    foreach (CustomCheckBox item in this.lstPickupFiles.Items)
                    {
                        bool? isChecked = item.IsChecked;
                        bool isItemChecked = isChecked == true;
                        if (isItemChecked)
                        {
                            fileIds.Add(item.Id);
                        }
                    }

                    bool canDelete = this.uxHandler.CheckandValidateDeletePref(fileIds.Count);
                    if (canDelete)
                    {
                        this.Cursor = Cursors.Wait;
                        uxHandler.RemovePickupFiles(fileIds);
                    }
                }
                else
                {
                    this.uxHandler.ShowError(kNoFileSelectedRemoveMessage);
                }
            }
            catch (Exception ex)
            {
                this.uxHandler.ShowError("Error encountered attempting to Remove a File for Pickup: " + Environment.NewLine + ex.Message);
                ClientLogging.Instance.LogException(ex);
            }

            this.Cursor = System.Windows.Input.Cursors.Arrow;
            this.uxHandler.MainScreenCanGoTransparent = true;
        }

        /// <summary>
        /// Judges the dragged data once through UxHandler.PickupFiles_DragEnter and caches the
        /// answer for DragOver.
        /// </summary>
        private void lstPickupFiles_DragEnter(object sender, DragEventArgs e)
        {
            this.lstPickupFiles.Focus();

            this.Activate();

            validPickupFileDropInProgress = uxHandler.PickupFiles_DragEnter(sender, e);

            if (validPickupFileDropInProgress)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        private void lstPickupFiles_DragOver(object sender, DragEventArgs e)
        {
            this.lstPickupFiles.Focus();

            this.Activate();

            if (validPickupFileDropInProgress)
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Every drop goes to UxHandler.PickupFiles_Drop whatever the cached flag says; failures
        /// are shown and logged.
        /// </summary>
        private void lstPickupFiles_Drop(object sender, DragEventArgs e)
        {
            this.lstPickupFiles.Focus();

            this.Activate();

            try
            {
                this.Cursor = System.Windows.Input.Cursors.Wait;

                uxHandler.PickupFiles_Drop(sender, e);
            }
            catch (Exception ex)
            {
                this.uxHandler.ShowError("Error encountered attempting to Add via Drop a File for Pickup: " + Environment.NewLine + ex.Message);
                ClientLogging.Instance.LogException(ex);
            }

            this.Cursor = System.Windows.Input.Cursors.Arrow;

            e.Handled = true;
        }


        /// <summary>
        /// Records the first newly selected row only while no id is remembered; unlike the received
        /// list, a further selection keeps the earlier id until the selection state is cleared.
        /// Validation runs before the id is stored.
        /// </summary>
        private void lstPickupFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                if (string.IsNullOrEmpty(this.pickupFilesLastSelectedBoxId))
                {
                    CustomCheckBox cb = e.AddedItems[0] as CustomCheckBox;

                    if (cb != null)
                    {
                        this.pickupFileDragInProgress = false;
                        this.uxHandler.ValidatePickupFileExistance(cb.Id);
                        this.pickupFilesLastSelectedBoxId = cb.Id;
                    }
                }
            }
        }


        /// <summary>
        /// Same drag start as lstReceivedFiles_MouseMove, using the pickup-file format; here the
        /// repeat check comes before the try.
        /// </summary>
        private void lstPickupFiles_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && this.lstPickupFiles.SelectedItems.Count == 1)
            {
                if (pickupFileDragInProgress)
                {
                    return;
                }

                try
                {
                    DataObject dataObject = new DataObject();
                    String path = String.Empty;

                    String text = String.Empty;

                    path = uxHandler.GetItemFullPath(pickupFilesLastSelectedBoxId);
                    if (String.IsNullOrEmpty(path))
                    {
                        return;
                    }

                    text = File.ReadAllText(path, System.Text.Encoding.Default);
                    dataObject.SetData(DataFormats.Text, text);
                    dataObject.SetData(UxHandler.kPickupFileDragFormat, path);
                    DragDrop.DoDragDrop(this.lstPickupFiles, dataObject, DragDropEffects.Copy);
                    ClearPickupFilesSelectionState();
                    pickupFileDragInProgress = true;
                }
                catch (Exception ex)
                {
                    uxHandler.ShowError("Error encountered attempting to Drag a File for Pickup: " + Environment.NewLine + ex.Message);
                    ClientLogging.Instance.LogException(ex);
                }
            }
            else
            {
                pickupFileDragInProgress = false;
            }
        }

        /// <summary>
        /// ClearPickupFilesSelectionState empties pickupFilesLastSelectedBoxId, which is what lets
        /// lstPickupFiles_SelectionChanged record the next row.
        /// </summary>
        private void lstPickupFiles_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ClearPickupFilesSelectionState();
        }

        private void lstPickupFiles_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ClearPickupFilesSelectionState();
        }

        private void lstPickupFiles_KeyUp(object sender, KeyEventArgs e)
        {
            ClearPickupFilesSelectionState();
            e.Handled = true;
        }

        private void ClearPickupFilesSelectionState()
        {
            this.lstPickupFiles.SelectedItem = null;
            this.pickupFilesLastSelectedBoxId = String.Empty;
        }

        #endregion

        #region Favorites

        /// <summary>
        /// Removes only menu items that carry a Tag, which are the favorites added by
        /// InitializeFavoritesControl; items without a Tag stay. The removals are collected first
        /// because changing Items while enumerating it throws.
        /// </summary>
        private void ClearCustomFavorites()
        {
            List<MenuItem> itemsToRemove = new List<MenuItem>(); 

            foreach (object tmp in this.mnuFavoritesList.Items)
            {
                MenuItem mi =  tmp as MenuItem;
                if (mi != null && mi.Tag != null)
                {
                    itemsToRemove.Add(mi);
                }
            }

            foreach (MenuItem mi in itemsToRemove)
            {
                this.mnuFavoritesList.Items.Remove(mi);
            }
        }

        /// <summary>
        /// Rebuilds the dynamic favorites. Web locations are inserted from index 6 on, then folder
        /// locations from index 4 on, and each folder insert pushes the web entries down. With two
        /// folders and one web link, the folders land at 4 and 5 and the link at 8. If the menu
        /// holds fewer items than an insert index, Insert throws and the catch shows and logs the
        /// error.
        /// </summary>
        private void InitializeFavoritesControl()
        {
            try
            {
                ClearCustomFavorites();

                Favorites favorites = new Favorites();

                int menuItemIndex = 6;

                foreach (Location loc in favorites.GetLocations(LocationKind.web))
                {
                    MenuItem menuitem = new MenuItem();
                    menuitem.Header = loc.Name;
                    menuitem.Tag = loc;
                    menuitem.Click += new RoutedEventHandler(this.mnFavoritesListDynamicItem_Click);
                    this.mnuFavoritesList.Items.Insert(menuItemIndex, menuitem);
                    menuItemIndex++;
                }

                menuItemIndex = 4;
                foreach (Location loc in favorites.GetLocations(LocationKind.folder))
                {
                    MenuItem menuitem = new MenuItem();
                    menuitem.Header = loc.Name;
                    menuitem.Tag = loc;
                    menuitem.Click += new RoutedEventHandler(this.mnFavoritesListDynamicItem_Click);
                    this.mnuFavoritesList.Items.Insert(menuItemIndex, menuitem);
                    menuItemIndex++;
                }
            } 
            catch (Exception ex)
            {
                string message = "Unexpected Error loading favorites." + "\n\n" + ex.Message;
                this.uxHandler.ShowError(message);
                ClientLogging.Instance.Log(message);
                ClientLogging.Instance.LogException(ex);
            }
        }

        /// <summary>
        /// Opens the favorites context menu under the browse button when it is not already showing;
        /// IsOpen is toggled, so from closed it opens.
        /// </summary>
        private void btnBrowsePickupFile_Click(object sender, RoutedEventArgs e)
        {

            if (this.btnBrowsePickupFile.ContextMenu.IsVisible == false)
            {
                this.btnBrowsePickupFile.ContextMenu.PlacementTarget = this.btnBrowsePickupFile;
                this.btnBrowsePickupFile.ContextMenu.IsOpen = !this.btnBrowsePickupFile.ContextMenu.IsOpen;
            }
        }

        /// <summary>
        /// A folder favorite opens the file browser at that folder; any other kind is launched by
        /// its path, and failures are shown and logged.
        /// </summary>
        private void mnFavoritesListDynamicItem_Click(object sender, RoutedEventArgs e)
        {

            MenuItem menuItem = sender as MenuItem;

            if (menuItem != null && menuItem.Tag!=null)
            {
                Location loc = menuItem.Tag as Location;
                if (loc != null)
                {
                    if (loc.Kind == LocationKind.folder)
                    {
                        this.PickupFileBrowse(loc.Path);
                    }
                    else
                    {
                        try
                        {
                            FileUtils.LaunchFilePath(loc.Path);
                        }
                        catch (Exception ex)
                        {
                            uxHandler.ShowError("Favorite Launch Error: \n" + ex.Message);
                            ClientLogging.Instance.LogException(ex);
                        }
                    }
                }
            }
        }

        private void mnuFavoritesListBrowse_Click(object sender, RoutedEventArgs e)
        {
            this.PickupFileBrowse();
        }

        private void PickupFileBrowse()
        {
            PickupFileBrowse(String.Empty);
        }

        /// <summary>
        /// Lets the user pick files and splits them up. Files ending in .txt, in any letter case,
        /// are added to the pickup list together, and every other pick is launched. An empty
        /// startpath keeps the dialog's previous folder. Fading is turned off while the dialog is
        /// open.
        /// </summary>
        private void PickupFileBrowse(string startpath)
        {
            this.uxHandler.MainScreenCanGoTransparent = false;
            try
            {
                if (!String.IsNullOrEmpty(startpath))
                {
                    openFileDialog.InitialDirectory = startpath;
                }

                openFileDialog.Multiselect = true;
                openFileDialog.FileName = "";
                openFileDialog.CheckFileExists = true;
                // Two filter entries, text files and web locations; the dialog starts on the first
                // one.
                openFileDialog.Filter = "Text files (*.txt)|*.txt|Web Locations (*.url)|*.url";

                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string[] fileNames = openFileDialog.FileNames;

                    List<string> fileDataNames = new List<string>();

                    foreach (string filename in fileNames)
                    {
                        if (filename.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)){
                            fileDataNames.Add(filename);
                        } else  {
                            try
                            {
                                FileUtils.LaunchFilePath(filename);
                            }
                            catch (Exception filelaunchException)
                            {
                                string message = "The following file could not be opened: " + filename + Environment.NewLine +
                                                 "Error: " + filelaunchException.Message;
                                this.uxHandler.ShowError(message);

                                ClientLogging.Instance.Log(message);
                                ClientLogging.Instance.LogException(filelaunchException);

                            }
                        }
                    }

                    if (fileDataNames.Count > 0)
                    {
                        this.uxHandler.AddPickupFiles(fileDataNames.ToArray());
                    }

                    // The next browse opens where this one picked its files: choosing
                    // C:\Lessons\a.txt sets InitialDirectory to C:\Lessons.
                    openFileDialog.InitialDirectory = Path.GetDirectoryName(openFileDialog.FileNames[0]);
                }

            }
            catch (Exception ex)
            {
                this.uxHandler.ShowError("Error encountered attempting to Browse for a File: " + Environment.NewLine + ex.Message);
                ClientLogging.Instance.LogException(ex);
            }
            this.uxHandler.MainScreenCanGoTransparent = true;
        }

        /// <summary>
        /// Browses from the lessons folder that FileUtils reports, or shows an error when that
        /// folder does not exist.
        /// </summary>
        private void mnuFavoritesListWriteOnLessons_Click(object sender, RoutedEventArgs e)
        {
            string folderPath = FileUtils.GetWriteOnsFolderPath();

            if (!System.IO.Directory.Exists(folderPath))
            {
                this.uxHandler.ShowError("The Write On! lessons could not be found.  You will need to reinstall NEO Share to use these files.");
            }
            else
            {
                PickupFileBrowse(folderPath);
            }
        }

        /// <summary>
        /// Same as the lessons entry, for the sample linked files folder.
        /// </summary>
        private void mnuFavoritesListSampleLinkedFiles_Click(object sender, RoutedEventArgs e)
        {
            string folderPath = FileUtils.GetSampleLinkedFilesFolderPath();

            if (!System.IO.Directory.Exists(folderPath))
            {
                this.uxHandler.ShowError("The Sample Linked Files could not be found.  You will need to reinstall NEO Share to use these files.");
            }
            else
            {
                PickupFileBrowse(folderPath);
            }
        }

        /// <summary>
        /// The dialog is owned by this window and fading is turned off while it is open; the
        /// favorites menu is rebuilt only when the dialog returns true.
        /// </summary>
        private void mnuFavoritesListManageFavorites_Click(object sender, RoutedEventArgs e)
        {
            FavoritesManager manager = new FavoritesManager();

            manager.Owner = this;

            this.uxHandler.MainScreenCanGoTransparent = false;

            bool? dialogResult = manager.ShowDialog();

            if (dialogResult == true)
            {
                InitializeFavoritesControl();
            }

            this.uxHandler.MainScreenCanGoTransparent = true;

        }

        /// <summary>
        /// The browse button accepts drops only while the favorites menu is open; closing the menu
        /// turns drops off again.
        /// </summary>
        private void mnuFavoritesList_Opened(object sender, RoutedEventArgs e)
        {
            btnBrowsePickupFile.AllowDrop = true;
        }

        private void mnuFavoritesList_Closed(object sender, RoutedEventArgs e)
        {
            btnBrowsePickupFile.AllowDrop = false;
        }

        #endregion

        /// <summary>
        /// Close runs OnClosed, which hands shutdown to UxHandler.
        /// </summary>
        private void ClickClose(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// A double click toggles maximize. A single press starts DragMove, which returns when the
        /// button is released. If the window is still maximized afterwards, its buttons show the
        /// Restore images and CornerGrip is hidden, and the max size is recomputed for the new
        /// position.
        /// </summary>
        private void TitleBarMouseClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount > 1)
            {
                MaximizeScreen(sender, e);
            }
            else
            {
                this.DragMove();

                if (this.WindowState == WindowState.Maximized)
                {
                    this.currentMaxRestoreDefault = imRestoreDefault;
                    this.currentMaxRestoreDown = imRestoreDown;
                    this.currentMaxRestoreHover = imRestoreHover;

                    this.CornerGrip.Visibility = Visibility.Hidden;
                }

                UpdateMaxScreenSize();
            }
        }

        /// <summary>
        /// Any drag over the window brings it to the front, so its drop targets respond.
        /// </summary>
        private void MainWindowDragEnter(object sender, DragEventArgs e)
        {
            this.Activate();
        }

        /// <summary>
        /// Uses the primary screen's maximized size minus 10 only when the top-left corner lies
        /// strictly inside the primary screen; otherwise the captured initial limits return. For
        /// example, Left 200 and Top 100 on a 1920 by 1080 screen give the maximized size minus 10,
        /// while Left 0 or a position on another monitor brings back the initial limits.
        /// </summary>
        private void UpdateMaxScreenSize()
        {

            if (this.Left > 0 && this.Left < SystemParameters.PrimaryScreenWidth && this.Top > 0 && this.Top < SystemParameters.PrimaryScreenHeight)
            {
                this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight - 10; // 10 Is a Magic Number ensuring proper maximized transition.
                this.MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth - 10; // 10 is a Magic Number ensuring proper maximized transition.
            }
            else
            {
                this.MaxHeight = this.InitialMaxScreenHeight;
                this.MaxWidth = this.InitialMaxScreenWidth;
            }
        }

        /// <summary>
        /// Toggles between Normal and Maximized and swaps all three Max/Restore images to match,
        /// showing CornerGrip only in Normal state.
        /// </summary>
        private void MaximizeScreen(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
                this.currentMaxRestoreDefault = imMaximizeDefault;
                this.currentMaxRestoreDown = imMaximizeDown;
                this.currentMaxRestoreHover = imMaximizeHover;

                this.CornerGrip.Visibility = Visibility.Visible;

            }
            else
            {
                this.WindowState = WindowState.Maximized;
                this.currentMaxRestoreDefault = imRestoreDefault;
                this.currentMaxRestoreDown = imRestoreDown;
                this.currentMaxRestoreHover = imRestoreHover;

                this.CornerGrip.Visibility = Visibility.Hidden;
            }
        }

        private void MinimizeScreen(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void OpenContextMenu(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Dragging the title bar of a maximized window restores it on the sixth move with the
        /// button held. Moves one to five raise the counter from 0 to 5, and the sixth finds 5 and
        /// calls MaximizeScreen. Once the window is Normal, the next move takes the else branch and
        /// resets the counter to 0.
        /// </summary>
        private void TitleBarMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && WindowState == WindowState.Maximized)
            {
                if (MouseMoveDebounceCounter >= 5)
                {
                    MaximizeScreen(sender, e);
                }
                MouseMoveDebounceCounter++;
            }
            else
            {
                MouseMoveDebounceCounter = 0;
            }
        }
    }
}
