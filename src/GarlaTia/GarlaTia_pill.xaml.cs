/*
 * Drives a small pill-shaped WPF window that expands into three drop zones and collapses back,
 * passing file drags and clicks to the UxHandler it is given. A four-value state field tracks
 * closed, expanding, expanded and closing. ExpandPillAnimations and ClosePillAnimations set
 * From/To on width animations that share one storyboard and then set the transitional state; the
 * storyboard's Completed handler moves to the final state and fixes visibility. A second
 * storyboard moves Window.Left and animates a padding label's width so the pill fits on screen,
 * using offsets worked out in CorrectPillScreenLocation. Mouse-down handlers record the window
 * position before DragMove, and the mouse-up override treats an unchanged position as a click.
 * File-received notifications, which may arrive on another thread, are moved to the UI thread and
 * toggle a highlight strip.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GarlaTia
{
    /// <summary>
    /// Interaction logic for GarlaTia_pill.xaml
    /// </summary>
    public partial class GarlaTiaPill : System.Windows.Window
    {
        /// <summary>
        /// Width added to the closed pill for its right border; PillButtonClickLocation subtracts
        /// it again to reach the right cap's left edge.
        /// </summary>
        private const double PILL_GRID_RIGHT_BORDER_WIDTH = 20;
        /// <summary>
        /// Also used as a millisecond duration (10 ms) for the quick window jumps in
        /// CorrectPillScreenLocation and WindowAnimateComplete, as well as a 10-unit offset in
        /// PillButtonClickLocation.
        /// </summary>
        private const double PILL_GRID_LEFT_BORDER_WIDTH = 10;
        /// <summary>
        /// Target width of each of the three zones when open, so the fully open pill is the closed
        /// width plus 3 × 127 = 381.
        /// </summary>
        private const double DROP_ZONE_WIDTH = 127;
        /// <summary>
        /// Width the highlight strip grows to when a file arrives.
        /// </summary>
        private const double FILE_RECVD_HIGHLIGHT_WIDTH = 6;
        private const double dbAnimateSpeedRate = 1;
        /// <summary>
        /// Milliseconds for the zone and pad animations; with a speed ratio of 1 they run in 500
        /// ms.
        /// </summary>
        private const double dbAnimateDuration = 500;
        /// <summary>
        /// Sentinel meaning no mouse-down position has been recorded since the last mouse-up.
        /// </summary>
        private const double MOVE_LOCATION_INVALID = double.MaxValue;

        /// <summary>
        /// True from a file-received notification until the next center-pill click; decides whether
        /// the highlight strip is shown after closing.
        /// </summary>
        private bool bFileReceived = false;
        /// <summary>
        /// Only Closed and Expanded are resting values; Expanding and Closing last until a
        /// storyboard Completed handler sets the final value.
        /// </summary>
        private pill_state GarlaTiaPillState = pill_state.psClosed;
        private BitmapImage imMidDropZone;
        private BitmapImage imMidDropZoneHover;
        private BitmapImage imLeftDropZone;
        private BitmapImage imLeftDropZoneHover;
        private BitmapImage imRightDropZone;
        private BitmapImage imRightDropZoneFull;
        private BitmapImage imRightPillOpenArrow;
        private BitmapImage imRightPillCloseArrow;
        private BitmapImage imLeftPill;
        private BitmapImage imLeftPillHilight;

        /// <summary>
        /// All four grid animations sit in pillGridStoryboard, so every Begin replays all of them
        /// with whatever From/To each currently holds.
        /// </summary>
        private DoubleAnimation pillGridFilesReceivedHighlightAnimation;
        private DoubleAnimation pillGridDropZoneAnimation;
        private DoubleAnimation pillGridFilesForPickupAnimation;
        private DoubleAnimation pillGridFilesReceivedAnimation;
        private Storyboard pillGridStoryboard;

        /// <summary>
        /// Animates Window.Left; it runs together with padAnimation, which animates DummyLabel's
        /// width, inside windowStoryboard.
        /// </summary>
        private DoubleAnimation windowAnimation;
        private DoubleAnimation padAnimation;
        private Storyboard windowStoryboard;

        private double dbSavedPad;
        /// <summary>
        /// Result of the handler's DragEnter check, cached so DragOver and Drop can answer without
        /// asking again.
        /// </summary>
        private bool bLeftDZValidDrop;
        private bool bMidDZValidDrop;

        /// <summary>
        /// Which part of the pill took the last left-button press; read on mouse-up to choose the
        /// click action.
        /// </summary>
        private pill_button_selected pillButtonSelected = pill_button_selected.pbNone;
        public bool IsDrag = false;
        /// <summary>
        /// Setting true maps to Expanded and false to Closed without animating; during Expanding or
        /// Closing the getter returns false.
        /// </summary>
        public bool PillStateExpanded
        {
            get { return GarlaTiaPillState == pill_state.psExpanded; }
            set
            {
                if (value)
                {
                    GarlaTiaPillState = pill_state.psExpanded;
                }
                else
                {
                    GarlaTiaPillState = pill_state.psClosed;
                }
            }
        }

        private UxHandler theUxHandler;

        /// <summary>
        /// Horizontal mouse position inside RightButton at the last right-cap press, so screen-edge
        /// checks measure from where the cap was pressed.
        /// </summary>
        private Double RightPillMouseOffset = 0;
        /// <summary>
        /// Screen rectangle of the pill: the closed width only in the Closed state, the fully open
        /// width in every other state, and CenterButton's height.
        /// </summary>
        public Rect PillRectangle
        {
            get 
            {
                double dblWidth;
                if (GarlaTiaPillState == pill_state.psClosed)
                    dblWidth = dblPillClosedWidth();
                else
                    dblWidth = dblPillFullOpenWidth();


                // Left is read as its animation base value, so a value held by windowAnimation is
                // not used; the top subtracts the grid's top margin.
                return new Rect((double)this.GetAnimationBaseValue(Window.LeftProperty), this.Top - ThePillGrid.Margin.Top, dblWidth, CenterButton.Height);
            }
        }

        private double dblPillClosedWidth()
        {
            // Sums the left cap, the right button, the 20-unit right border and the current pad,
            // e.g. 30 + 40 + 20 + 0 = 90.
            return LeftPill.Width + RightButton.Width + PILL_GRID_RIGHT_BORDER_WIDTH + DummyLabel.Width;
        }

        private double dblPillClosedHilightWidth()
        {
            return dblPillClosedWidth() + MidPillHiLight.Width;
        }

        private double dblPillOpenOneWidth()
        {
            return dblPillClosedWidth() + LeftDropZone.Width;
        }

        private double dblPillOpenTwoWidth()
        {
            return dblPillClosedWidth() + LeftDropZone.Width + MidDropZone.Width;
        }


        /// <summary>
        /// Uses the constant zone width rather than the zones' current widths, so the value does
        /// not change mid-animation; a closed width of 90 gives 90 + 381 = 471.
        /// </summary>
        private double dblPillFullOpenWidth()
        {
            double dblFileRecvdWidth = DROP_ZONE_WIDTH * 3;
            return dblPillClosedWidth() + dblFileRecvdWidth;
        }

        // Move handled variables.
        private double DblMoveLocationLeft = MOVE_LOCATION_INVALID;
        private double DblMoveLocationTop = MOVE_LOCATION_INVALID;

        /// <summary>
        /// Cycle is Closed → Expanding → Expanded → Closing → Closed; transitions start only from
        /// Closed or Expanded.
        /// </summary>
        private enum pill_state : int
        {
            psClosed,
            psClosing,
            psExpanding,
            psExpanded
        };
        private enum pill_button_selected : byte
        {
            pbNone,
            pbCenter,
            pbRight
        };

        /// <summary>
        /// Order matters: the name scope must exist before names are registered, and
        /// SetupAnimations must run before MarkFileReceivedState or expand/close, which set From/To
        /// on the animation objects it creates.
        /// </summary>
        public GarlaTiaPill(UxHandler uxhandler)
        {
            // Storyboard.Begin(this) resolves the target names registered in SetupAnimations
            // against this scope.
            NameScope.SetNameScope(this, new NameScope());
            this.InitializeComponent();
            theUxHandler = uxhandler;
            // Notifications may come from any thread; FileReceivedTrigger moves them to the UI
            // thread.
            theUxHandler.ReceivedFilesFileReceivedIndication += new UxHandler.ReceivedFilesFileReceivedIndicationHandler(FileReceivedTrigger);

            InitializeDynamicPillImages();
            InitializePillStartupState();
            SetupAnimations();
        }

        private void InitializePillStartupState()
        {
            // The initial state is applied directly through visibility changes, with no animation;
            // zone widths come from the markup.
            PillStateExpanded = theUxHandler.GetInitialPillState();

            if (GarlaTiaPillState == pill_state.psExpanded)
            {
                // MinWidth 1 when expanded and 0 when closed matches what PillGridAnimateComplete
                // sets at the end of each transition.
                RightButton.MinWidth = 1;
                MidPillHiLight.Visibility = Visibility.Hidden;
                LeftDropZone.Visibility = Visibility.Visible;
                MidDropZone.Visibility = Visibility.Visible;
                RightFileReceiveZone.Visibility = Visibility.Visible;

                lblFileReceived.Visibility = Visibility.Visible;
                lblPickupFiles.Visibility = Visibility.Visible;
                lblPickupZone.Visibility = Visibility.Visible;
            }
            else
            {
                RightButton.MinWidth = 0;
                MidPillHiLight.Visibility = Visibility.Hidden;
                LeftDropZone.Visibility = Visibility.Hidden;
                MidDropZone.Visibility = Visibility.Hidden;
                RightFileReceiveZone.Visibility = Visibility.Hidden;

                lblFileReceived.Visibility = Visibility.Hidden;
                lblPickupFiles.Visibility = Visibility.Hidden;
                lblPickupZone.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Loads the swap images once; the handlers below assign them to Image.Source on hover,
        /// drop and file-received changes.
        /// </summary>
        private void InitializeDynamicPillImages()
        {
            imLeftPill = new BitmapImage(new Uri(@".\Resources\GarlaTiaPill Backgrounds\lft_pill.png", UriKind.Relative));
            imLeftPillHilight = new BitmapImage(new Uri(@".\Resources\GarlaTiaPill Backgrounds\lft_pill_hilight.png", UriKind.Relative));

            imRightDropZone = new BitmapImage(new Uri(@".\Resources\GarlaTiaPill Backgrounds\rt_dropzone_def.png", UriKind.Relative));
            imRightDropZoneFull = new BitmapImage(new Uri(@".\Resources\GarlaTiaPill Backgrounds\rt_dropzone_hilight.png", UriKind.Relative));

            imMidDropZone = new BitmapImage(new Uri(@".\Resources\GarlaTiaPill Backgrounds\lft_dropzone_def.png", UriKind.Relative));
            imMidDropZoneHover = new BitmapImage(new Uri(@".\Resources\GarlaTiaPill Backgrounds\lft_dropzone_hover.png", UriKind.Relative));
            imLeftDropZone = new BitmapImage(new Uri(@".\Resources\GarlaTiaPill Backgrounds\md_dropzone_def.png", UriKind.Relative));
            imLeftDropZoneHover = new BitmapImage(new Uri(@".\Resources\GarlaTiaPill Backgrounds\md_dropzone_hover.png", UriKind.Relative));

            imRightPillOpenArrow = new BitmapImage(new Uri(@".\Resources\GarlaTiaPill Backgrounds\rt_pill_open.png", UriKind.Relative));
            imRightPillCloseArrow = new BitmapImage(new Uri(@".\Resources\GarlaTiaPill Backgrounds\rt_pill_close.png", UriKind.Relative));
        }

        /// <summary>
        /// Acts only on a change, so repeated true or false calls leave everything as it is. While
        /// closed the storyboard runs at once; otherwise only From/To are set, to be used at the
        /// next Begin.
        /// </summary>
        public void MarkFileReceivedState(bool bSetFileReceived)
        {
            if ((bSetFileReceived == true) && (bFileReceived == false))
            {
                bFileReceived = true;
                RightFileReceiveZone.Source = imRightDropZoneFull;
                // Set in every state: the shared storyboard replays the highlight when the pill
                // next closes, and it must then grow, not shrink.
                pillGridFilesReceivedHighlightAnimation.From = 0;
                pillGridFilesReceivedHighlightAnimation.To = FILE_RECVD_HIGHLIGHT_WIDTH;
                if (GarlaTiaPillState == pill_state.psClosed)
                {
                    MidPillHiLight.Visibility = Visibility.Visible;

                    StartPillAnimations();
                }
            }
            else if ((bSetFileReceived == false) && (bFileReceived == true))
            {
                bFileReceived = false;
                RightFileReceiveZone.Source = imRightDropZone;

                // Shrinks the highlight from 6 back to 0, now or when the pill next closes; its
                // Hidden visibility is restored when a closing animation completes.
                pillGridFilesReceivedHighlightAnimation.From = FILE_RECVD_HIGHLIGHT_WIDTH;
                pillGridFilesReceivedHighlightAnimation.To = 0;
                if (GarlaTiaPillState == pill_state.psClosed)
                {
                    StartPillAnimations();
                }
            }
        }



        /// <summary>
        /// Closed expands; any other state calls ClosePillAnimations, which ignores the request
        /// unless fully Expanded, so clicks during a transition do nothing.
        /// </summary>
        private void RightPill_Click()
        {
            if (GarlaTiaPillState == pill_state.psClosed)
            {
                ExpandPillAnimations();
            }
            else
            {
                ClosePillAnimations();
            }
        }

        /// <summary>
        /// Drags the window while the left button is down.
        /// </summary>
        public void DragWindow(object sender, MouseButtonEventArgs args)
        {
            if (args.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }


        #region Drop Zone Specific Event Methods
        /// <summary>
        /// Asks the handler whether the dragged data suits the pickup zone; the answer is cached so
        /// DragOver and Drop repeat it.
        /// </summary>
        public void LeftDZDragEnter(object sender, DragEventArgs e)
        {//Left drop zone drag enter.
            if (theUxHandler.PickupZone_DragEnter(sender, e))
            {
                LeftDropZone.Source = imLeftDropZoneHover;
                bLeftDZValidDrop = true;
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
                bLeftDZValidDrop = false;
            }
            e.Handled = true;
        }


        /// <summary>
        /// Effects are set again on every DragOver event from the cached DragEnter result.
        /// </summary>
        private void LeftDZOver(object sender, DragEventArgs e)
        {//Left drop zone drag over.
            if (!bLeftDZValidDrop)
                e.Effects = DragDropEffects.None;
            else
                e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }


        /// <summary>
        /// Drops are forwarded only when DragEnter accepted the data, and then the default image is
        /// restored; after a rejected drop, restoring the image is left to DragLeave.
        /// </summary>
        private void LeftDZDrop(object sender, DragEventArgs e)
        {//Left drop zone drop.
            if (bLeftDZValidDrop)
            {
                theUxHandler.PickupZone_Drop(sender, e);
                LeftDropZone.Source = imLeftDropZone;
            }
        }


        /// <summary>
        /// Restores the default image whether or not the drag was accepted; the cached flag stays
        /// until the next DragEnter overwrites it.
        /// </summary>
        private void LeftDZDragLeave(object sender, DragEventArgs e)
        {//Left drop zone drag leave.
            LeftDropZone.Source = imLeftDropZone;
        }


        /// <summary>
        /// Same pattern as the left zone, but it asks the handler's PickupFiles check and stores
        /// the result in bMidDZValidDrop.
        /// </summary>
        private void MidDZDragEnter(object sender, DragEventArgs e)
        {//Mid drop zone drag enter.
            if (theUxHandler.PickupFiles_DragEnter(sender, e))
            {
                MidDropZone.Source = imMidDropZoneHover;
                bMidDZValidDrop = true;
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
                bMidDZValidDrop = false;
            }
            e.Handled = true;
        }

        private void MidDZOver(object sender, DragEventArgs e)
        {//Mid drop zone drag over.
            if (!bMidDZValidDrop)
                e.Effects = DragDropEffects.None;
            else
                e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }


        private void MidDZDrop(object sender, DragEventArgs e)
        {//Mid drop zone drop.
            if (bMidDZValidDrop)
            {
                theUxHandler.PickupFiles_Drop(sender, e);
                MidDropZone.Source = imMidDropZone;
            }

        }


        private void MidDZDragLeave(object sender, DragEventArgs e)
        {//Mid drop zone drag leave.
            MidDropZone.Source = imMidDropZone;
        }
        #endregion


        #region Animation Specific Methods
        /// <summary>
        /// Registers the image under inName in the window's name scope and targets its Width, so
        /// the shared storyboard finds it when begun on this window.
        /// </summary>
        private void SetupGridAnimation(DoubleAnimation inAnimation, Image inImage, string inName)
        {
            this.RegisterName(inName, inImage);
            inAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(dbAnimateDuration));
            inAnimation.AutoReverse = false;
            inAnimation.SpeedRatio = dbAnimateSpeedRate;
            Storyboard.SetTargetName(inAnimation, inName);
            // Grid.WidthProperty is the FrameworkElement Width property, so it applies to Image
            // targets too.
            Storyboard.SetTargetProperty(inAnimation, new PropertyPath(Grid.WidthProperty));
            pillGridStoryboard.Children.Add(inAnimation);
        }

        /// <summary>
        /// Builds two storyboards: one animating the widths of the three zones and the highlight
        /// together, and one moving Window.Left while animating DummyLabel's width as padding.
        /// Their From/To/By values are filled in before each Begin.
        /// </summary>
        private void SetupAnimations()
        {
            pillGridStoryboard = new Storyboard();
            pillGridStoryboard.Completed += new EventHandler(PillGridAnimateComplete);


            pillGridDropZoneAnimation = new DoubleAnimation();
            SetupGridAnimation(pillGridDropZoneAnimation, LeftDropZone, "myLeftZone");

            pillGridFilesForPickupAnimation = new DoubleAnimation();
            SetupGridAnimation(pillGridFilesForPickupAnimation, MidDropZone, "myMidZone");

            pillGridFilesReceivedAnimation = new DoubleAnimation();
            SetupGridAnimation(pillGridFilesReceivedAnimation, RightFileReceiveZone, "myRightZone");

            pillGridFilesReceivedHighlightAnimation = new DoubleAnimation();
            SetupGridAnimation(pillGridFilesReceivedHighlightAnimation, MidPillHiLight, "myHiLight");


            #region Window and pad animation setup.
            // Register the pad name.
            this.RegisterName("myPadding", DummyLabel);

            // Register our pad animation.
            padAnimation = new DoubleAnimation();
            padAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(dbAnimateDuration));
            padAnimation.AutoReverse = false;
            padAnimation.SpeedRatio = dbAnimateSpeedRate;
            Storyboard.SetTargetName(padAnimation, "myPadding");
            Storyboard.SetTargetProperty(padAnimation, new PropertyPath(Grid.WidthProperty));


            // Setup window+pad animation pair.
            windowStoryboard = new Storyboard();
            windowStoryboard.Children.Add(padAnimation);

            //Register the window name.
            this.RegisterName("myWindow", ThePillWindow);

            //Register the window animation.
            windowAnimation = new DoubleAnimation();
            // A 1 ms placeholder; CorrectPillScreenLocation and WindowAnimateComplete set the real
            // duration before each Begin.
            windowAnimation.Duration = new Duration(TimeSpan.FromMilliseconds(1));
            windowAnimation.AutoReverse = false;
            windowAnimation.SpeedRatio = dbAnimateSpeedRate;
            Storyboard.SetTargetName(windowAnimation, "myWindow");
            Storyboard.SetTargetProperty(windowAnimation, new PropertyPath(Window.LeftProperty));
            windowStoryboard.Children.Add(windowAnimation);

            // Register an event handler for the animation complete event.
            windowStoryboard.Completed += new EventHandler(WindowAnimateComplete);
            #endregion
        }

        /// <summary>
        /// Finishes a transition once all four width animations complete. If the state is neither
        /// Closing nor Expanding, as after a highlight-only replay while Closed, nothing changes.
        /// </summary>
        private void PillGridAnimateComplete(Object sender, EventArgs e)
        {
            if (GarlaTiaPillState == pill_state.psClosing)
            {
                MidDropZone.Visibility = Visibility.Hidden;
                LeftDropZone.Visibility = Visibility.Hidden;
                MidPillHiLight.Visibility = Visibility.Hidden;
                RightFileReceiveZone.Visibility = Visibility.Hidden;
                RightButton.MinWidth = 0;
                GarlaTiaPillState = pill_state.psClosed;
                // The highlight is hidden along with the zones above and shown again only while a
                // file is still flagged, so a received file stays marked on the closed pill.
                if (bFileReceived == true)
                    MidPillHiLight.Visibility = Visibility.Visible;
            }
            else if (GarlaTiaPillState == pill_state.psExpanding)
            {
                // Labels appear only after the zones reach full width; ExpandPillAnimations hid
                // them at the start.
                lblPickupZone.Visibility = Visibility.Visible;
                lblPickupFiles.Visibility = Visibility.Visible;
                lblFileReceived.Visibility = Visibility.Visible;

                RightButton.MinWidth = 1;
                GarlaTiaPillState = pill_state.psExpanded;
            }
        }

        /// <summary>
        /// Runs after every window-move storyboard but acts only while Closing: it sets Closed,
        /// zeroes the pad and restarts windowStoryboard with By = 0. That restart completes while
        /// Closed, so it does not repeat. Whichever Completed handler sees Closing first sets
        /// Closed, and the other then skips its Closing branch.
        /// </summary>
        private void WindowAnimateComplete(Object sender, EventArgs e)
        {
            Point ptZero = new Point(0, 0);
            if (GarlaTiaPillState == pill_state.psClosing)
            {
                GarlaTiaPillState = pill_state.psClosed;
                padAnimation.From = 1;
                padAnimation.To = 0;
                padAnimation.Duration = TimeSpan.FromMilliseconds(15);
                DummyLabel.Width = 0;

                // PointToScreen(0,0) gives the window's current left edge in screen coordinates;
                // with By = 0 the window stays there for the 10 ms run.
                windowAnimation.From = this.PointToScreen(ptZero).X + dbSavedPad;
                windowAnimation.By = 0;
                windowAnimation.Duration = TimeSpan.FromMilliseconds(PILL_GRID_LEFT_BORDER_WIDTH);
                windowStoryboard.Begin(this);
            }
        }

        /// <summary>
        /// Starts only from Closed. CorrectPillScreenLocation runs while the state is still Closed,
        /// so it uses the closed-pill branch and the closed click offset.
        /// </summary>
        private void ExpandPillAnimations()
        {
            if (GarlaTiaPillState == pill_state.psClosed)
            {
                MidPillHiLight.Visibility = Visibility.Hidden;
                LeftDropZone.Visibility = Visibility.Visible;
                MidDropZone.Visibility = Visibility.Visible;
                RightFileReceiveZone.Visibility = Visibility.Visible;

                lblPickupZone.Visibility = Visibility.Hidden;
                lblPickupFiles.Visibility = Visibility.Hidden;
                lblFileReceived.Visibility = Visibility.Hidden;

                CorrectPillScreenLocation();

                pillGridDropZoneAnimation.From = 0;
                pillGridDropZoneAnimation.To = DROP_ZONE_WIDTH;

                pillGridFilesForPickupAnimation.From = 0;
                pillGridFilesForPickupAnimation.To = DROP_ZONE_WIDTH;

                pillGridFilesReceivedAnimation.From = 0;
                pillGridFilesReceivedAnimation.To = DROP_ZONE_WIDTH;

                // Begin returns before the storyboard completes, so the Expanding value set next
                // is what PillGridAnimateComplete sees.
                StartPillAnimations();
                GarlaTiaPillState = pill_state.psExpanding;
            }
        }

        /// <summary>
        /// Starts only from Expanded. CorrectPillScreenLocation runs while the state is still
        /// Expanded, so it takes the open/closing branch, which only shifts the window and uses no
        /// padding.
        /// </summary>
        private void ClosePillAnimations()
        {
            if (GarlaTiaPillState == pill_state.psExpanded)
            {
                lblPickupZone.Visibility = Visibility.Hidden;
                lblPickupFiles.Visibility = Visibility.Hidden;
                lblFileReceived.Visibility = Visibility.Hidden;

                pillGridDropZoneAnimation.To = 0;
                pillGridDropZoneAnimation.From = DROP_ZONE_WIDTH;

                pillGridFilesForPickupAnimation.To = 0;
                pillGridFilesForPickupAnimation.From = DROP_ZONE_WIDTH;

                pillGridFilesReceivedAnimation.To = 0;
                pillGridFilesReceivedAnimation.From = DROP_ZONE_WIDTH;

                StartPillAnimations();

                CorrectPillScreenLocation();

                // Set after both Begins; their Completed handlers run later and see Closing.
                GarlaTiaPillState = pill_state.psClosing;
            }
        }

        /// <summary>
        /// Repositions the window so the pill fits the screens. In the closed branch the first
        /// matching case wins: open pill past the virtual right edge, press point past the primary
        /// right edge, open pill past the primary right edge, press point straddling 0, press point
        /// left of 0 while the open pill reaches past 0, or left of dbScreenTotalWidth. Cases with
        /// padding jump the window in 10 ms and shrink the pad from the jump distance to 0 over 500
        /// ms; the others glide the window over 500 ms with no pad.
        /// </summary>
        private void CorrectPillScreenLocation()
        {
            Point ptZero = new Point(0, 0);
            double dbCurrentScreenX = ThePillGrid.PointToScreen(ptZero).X;
            // Left position at which the fully open pill would end exactly at the virtual screen's
            // right edge.
            double dbNeededPadOpenPill = SystemParameters.VirtualScreenWidth - dblPillFullOpenWidth();
            double dbNeededPadPrimaryScreenPill = SystemParameters.FullPrimaryScreenWidth - dblPillFullOpenWidth();
            // Left position at which the fully open pill would end exactly at 0.
            double dbPillWidthOffScreen = 0 - dblPillFullOpenWidth();
            // Primary width minus virtual width; zero when the two widths are equal.
            double dbScreenTotalWidth= SystemParameters.FullPrimaryScreenWidth - SystemParameters.VirtualScreenWidth;
            // Screen X of the point where the right cap was pressed, from PillButtonClickLocation
            // for the current state.
            double dbCurrentPillEndLocation = dbCurrentScreenX + PillButtonClickLocation(GarlaTiaPillState);
            double dbFullOpenPillEndLocation;

            ///Adjust window/pad location calcs.
            if (GarlaTiaPillState == pill_state.psClosed)
            {//Pill is closed.
                dbFullOpenPillEndLocation = dbCurrentScreenX + dblPillFullOpenWidth();
                // Is current-position off screen by half-way.
                if (dbFullOpenPillEndLocation > (SystemParameters.VirtualScreenWidth))
                {
                    // Example: virtual width 1920, open width 500, X 1700. dbNeededPadOpenPill is
                    // 1420, so the pad starts at 280 and the window moves by -280 to 1420, where
                    // the open pill ends at 1920.
                    padAnimation.From = dbCurrentScreenX - dbNeededPadOpenPill;
                    padAnimation.To = 0;
                    padAnimation.Duration = TimeSpan.FromMilliseconds(dbAnimateDuration);
                    windowAnimation.From = dbCurrentScreenX;
                    windowAnimation.By = -(dbCurrentScreenX - dbNeededPadOpenPill);
                    windowAnimation.Duration = TimeSpan.FromMilliseconds(PILL_GRID_LEFT_BORDER_WIDTH);
                    windowStoryboard.Begin(this);
                }
                else if ((dbCurrentPillEndLocation > SystemParameters.FullPrimaryScreenWidth) && (dbCurrentScreenX < SystemParameters.FullPrimaryScreenWidth))
                {
                    padAnimation.From = 0;
                    padAnimation.To = 0;
                    windowAnimation.From = dbCurrentScreenX;
                    // Moves the window's left edge onto the primary screen's right edge; for
                    // example X 1800 with width 1920 moves it by 120.
                    windowAnimation.By = SystemParameters.FullPrimaryScreenWidth - dbCurrentScreenX;
                    windowAnimation.Duration = TimeSpan.FromMilliseconds(dbAnimateDuration);
                    windowStoryboard.Begin(this);
                }
                else if ((dbCurrentScreenX < SystemParameters.FullPrimaryScreenWidth) && (dbFullOpenPillEndLocation > (SystemParameters.FullPrimaryScreenWidth)))
                {
                    // Same as the virtual-screen case but measured against the primary width. For
                    // example, with primary 1920, open width 500 and X 1600, the pad starts at 180
                    // and the window moves left by 180.
                    padAnimation.From = dbCurrentScreenX - dbNeededPadPrimaryScreenPill;
                    padAnimation.To = 0;
                    padAnimation.Duration = TimeSpan.FromMilliseconds(dbAnimateDuration);
                    windowAnimation.From = dbCurrentScreenX;
                    windowAnimation.By = -(dbCurrentScreenX - dbNeededPadPrimaryScreenPill);
                    windowAnimation.Duration = TimeSpan.FromMilliseconds(PILL_GRID_LEFT_BORDER_WIDTH);
                    windowStoryboard.Begin(this);
                }
                else if ((dbCurrentPillEndLocation > 0) && (dbCurrentScreenX < 0))
                {
                    padAnimation.From = 0;
                    padAnimation.To = 0;
                    windowAnimation.From = dbCurrentScreenX;
                    // Brings the window's left edge to 0 when the press point is on screen but the
                    // window starts left of 0.
                    windowAnimation.By = -(dbCurrentScreenX);
                    windowAnimation.Duration = TimeSpan.FromMilliseconds(dbAnimateDuration);
                    windowStoryboard.Begin(this);
                }
                else if ((dbCurrentPillEndLocation < 0) && (dbFullOpenPillEndLocation > 0))
                {
                    // Example: X -600 and open width 500. X - (-500) = -100, so the pad starts at
                    // 100 and the window moves right by 100 to -500, where the open pill ends at
                    // 0.
                    padAnimation.From = -(dbCurrentScreenX - dbPillWidthOffScreen);
                    padAnimation.To = 0;
                    padAnimation.Duration = TimeSpan.FromMilliseconds(dbAnimateDuration);
                    windowAnimation.From = dbCurrentScreenX;
                    windowAnimation.By = -(dbCurrentScreenX - dbPillWidthOffScreen);
                    windowAnimation.Duration = TimeSpan.FromMilliseconds(dbAnimateDuration);
                    windowStoryboard.Begin(this);
                }
                else if ((dbCurrentScreenX) < dbScreenTotalWidth)
                {
                    padAnimation.From = 0;
                    padAnimation.To = 0;
                    windowAnimation.From = dbCurrentScreenX;
                    // Moves the left edge to dbScreenTotalWidth, the same target as the last
                    // opening/closing case.
                    windowAnimation.By = (dbScreenTotalWidth - dbCurrentScreenX);
                    windowAnimation.Duration = TimeSpan.FromMilliseconds(dbAnimateDuration);
                    windowStoryboard.Begin(this);
                }
            }//Pill opening or closing.
            else
            {
                // While opening or closing, only plain 500 ms window glides are used, with no pad,
                // and the click location is based on the full-open width.
                if ((dbCurrentPillEndLocation > SystemParameters.FullPrimaryScreenWidth) & (dbCurrentScreenX < SystemParameters.FullPrimaryScreenWidth))
                {
                    padAnimation.From = 0;
                    padAnimation.To = 0;
                    windowAnimation.From = dbCurrentScreenX;
                    windowAnimation.By = SystemParameters.FullPrimaryScreenWidth - dbCurrentScreenX;
                    windowAnimation.Duration = TimeSpan.FromMilliseconds(dbAnimateDuration);
                    windowStoryboard.Begin(this);
                }
                else if ((dbCurrentPillEndLocation > 0) & (dbCurrentScreenX < 0))
                {
                    padAnimation.From = 0;
                    padAnimation.To = 0;
                    windowAnimation.From = dbCurrentScreenX;
                    windowAnimation.By = -dbCurrentScreenX;
                    windowAnimation.Duration = TimeSpan.FromMilliseconds(dbAnimateDuration);
                    windowStoryboard.Begin(this);
                }
                else if ((dbCurrentPillEndLocation > dbScreenTotalWidth) & (dbCurrentScreenX < dbScreenTotalWidth))
                {
                    padAnimation.From = 0;
                    padAnimation.To = 0;
                    windowAnimation.From = dbCurrentScreenX;
                    windowAnimation.By = dbScreenTotalWidth - dbCurrentScreenX;
                    windowAnimation.Duration = TimeSpan.FromMilliseconds(dbAnimateDuration);
                    windowStoryboard.Begin(this);
                }

            }
        }

        /// <summary>
        /// Offset from the window's left edge to the right-cap press point. Expanding the closed
        /// width gives LeftPill + pad + 10 + mouse offset, e.g. 30 + 0 + 10 + 15 = 55; for any
        /// other state it adds 381 more.
        /// </summary>
        private double PillButtonClickLocation(pill_state state)
        {
            double dbPillWidth;

            if (state == pill_state.psClosed)
                dbPillWidth = dblPillClosedWidth() + PILL_GRID_LEFT_BORDER_WIDTH - PILL_GRID_RIGHT_BORDER_WIDTH - RightButton.Width + RightPillMouseOffset;
            else
                dbPillWidth = dblPillFullOpenWidth() + PILL_GRID_LEFT_BORDER_WIDTH - PILL_GRID_RIGHT_BORDER_WIDTH - RightButton.Width + RightPillMouseOffset;

            return dbPillWidth;
        }
        /// <summary>
        /// Begins on this window as name-scope owner, restarting all four width animations from
        /// their current From values.
        /// </summary>
        private void StartPillAnimations()
        {
            pillGridStoryboard.Begin(this);
        }
        #endregion

        #region Mouse Event Methods
        /// <summary>
        /// Records the position only on the first press after a mouse-up; DragMove then lets the
        /// user move the window, and OnMouseLeftButtonUp compares positions.
        /// </summary>
        private void OnCenterPillClick(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (DblMoveLocationLeft == MOVE_LOCATION_INVALID)
                {
                    DblMoveLocationLeft = Left;
                    DblMoveLocationTop = Top;
                }

                pillButtonSelected = pill_button_selected.pbCenter;
                DragMove();
            }
        }

        private void OnRightPillCapClick(object sender, MouseButtonEventArgs e)
        {
            // Stored on every press, even when the left button is not down, and read later by
            // PillButtonClickLocation.
            RightPillMouseOffset = e.MouseDevice.GetPosition(RightButton).X;
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (DblMoveLocationLeft == MOVE_LOCATION_INVALID)
                {
                    DblMoveLocationLeft = Left;
                    DblMoveLocationTop = Top;
                }

                pillButtonSelected = pill_button_selected.pbRight;
                DragMove();
                e.Handled = true;
            }
        }


        /// <summary>
        /// Lets a press on the visible window drag it. It does not set pillButtonSelected, so a
        /// press handled only here leads to no click action on mouse-up.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if ((this.Visibility == Visibility.Visible) & (e.LeftButton == MouseButtonState.Pressed))
            {
                DragMove();
                e.Handled = true;
            }
        }

        /// <summary>
        /// A press counts as a click only when Left and Top still equal the values recorded at
        /// mouse-down, meaning DragMove did not move the window. The selection and saved position
        /// are reset at the end so the next press records afresh.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Dropping on the pickup label and zone is re-enabled on every left-button release.
            lblPickupZone.AllowDrop = true;
            LeftDropZone.AllowDrop = true;

            if (pillButtonSelected == pill_button_selected.pbCenter)
            {
                //Click not drag, so send window to the back.
                if ((Left == DblMoveLocationLeft) && (Top == DblMoveLocationTop))
                {
                    // A center click first clears the file-received mark, which shrinks the
                    // highlight if the pill is closed.
                    MarkFileReceivedState(false);

                    theUxHandler.SwitchGarlaTiaView();
                }
            }
            else if (pillButtonSelected == pill_button_selected.pbRight)
            {
                if ((Left == DblMoveLocationLeft) && (Top == DblMoveLocationTop))
                {
                    RightPill_Click();
                }
            }

            pillButtonSelected = pill_button_selected.pbNone;
            DblMoveLocationLeft = MOVE_LOCATION_INVALID;
            DblMoveLocationTop = MOVE_LOCATION_INVALID;
        }

        private void LeftPillDragEnter(object sender, DragEventArgs e)
        {//Pill drag enter.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            // Effects are set to None before asking. Because of short-circuit evaluation, the
            // pickup-zone check runs only if the pickup-files check returns false. If either
            // accepts, the center button widens and the pill expands, which does nothing unless it
            // is Closed.
            if (theUxHandler.PickupFiles_DragEnter(sender, e) || theUxHandler.PickupZone_DragEnter(sender, e))
            {
                CenterButton.MinWidth = PILL_GRID_RIGHT_BORDER_WIDTH;
                ExpandPillAnimations();
            }
        }

        /// <summary>
        /// The pill body itself never accepts a drop; only the zones do.
        /// </summary>
        private void LeftPillOver(object sender, DragEventArgs e)
        {//Pill drag over.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        #endregion

        #region Right Click Event Methods
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            theUxHandler.CloseGarlaTia();
        }
        #endregion

        #region External Events
        /// <summary>
        /// Notifications are dropped while the window is not visible. Off the UI thread the method
        /// re-invokes itself synchronously through the Dispatcher, so IsVisible is checked again on
        /// the UI thread before MarkFileReceivedState(true).
        /// </summary>
        private void FileReceivedTrigger()
        {// Called when files are received - this can be from another thread, so 
            // we use the Dispatcher to flip us onto the UI thread.

            //The following function basically checks to see if we need to context-swip
            //and then does the context swip if need be by invoking itself.  
            if (this.IsVisible)
            {
                if (ThePillWindow.Dispatcher.CheckAccess())
                {
                    // We're on the UI thread, so we can manipulate our objects safely.
                    MarkFileReceivedState(true);
                }
                else
                {
                    // We're NOT the UI thread, so we'll "trampoline" over to it.
                    ThePillWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new UxHandler.ReceivedFilesFileReceivedIndicationHandler(FileReceivedTrigger));
                }
            }
        }
        #endregion

        #region UI Event Methods
        private void ThePillWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Closing the window asks the handler to close, the same call the context-menu close
        /// makes.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            theUxHandler.CloseGarlaTia();
        }
        #endregion
    }
}
