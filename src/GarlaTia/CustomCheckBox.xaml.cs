/*
 * A WPF row control that pairs a selection checkbox and a filename label with an availability
 * button whose colour comes from its MinWidth. Checkbox clicks and button presses are marked
 * handled and passed on through the public delegate fields. A press on the button flips
 * availability at once. Leaving the button before release puts the old value back, and release
 * keeps the new one. Setting FileExists to false marks the file missing, and presses then stop
 * flipping it.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;

namespace GarlaTia
{
    public partial class CustomCheckBox : UserControl
    {
        public delegate void CustomCheckboxEvent(object sender, EventArgs e);
        public CustomCheckboxEvent FileAvailableEvent_Click;
        public CustomCheckboxEvent ItemCheckboxEvent_Click;

        private enum available_state
        {
            asUnAvailable = 0,
            asAvailable = 1,
            asFileMissing = 2
        }

        private available_state fileAvailableState;
        private bool PreviousFileIsAvailable;
        private bool FileAvailableChangeInProgress;


        #region properties
        public bool FileIsAvailable
        {
            get { return fileAvailableState == available_state.asAvailable; }
            set {
                // Either branch leaves the missing state, so setting this on a missing file makes
                // FileExists true again.
                if (value == true) fileAvailableState = available_state.asAvailable; else fileAvailableState = available_state.asUnAvailable;
                UpdateAvailableGraphic();
            }
        }

        public bool FileExists
        {
            get { return fileAvailableState != available_state.asFileMissing; }
            // Only false changes the state; setting true keeps the current state.
            set { if (value == false) fileAvailableState = available_state.asFileMissing; UpdateAvailableGraphic(); }
        }
        public String Id { get; set; }

        public string Filename
        {
            get
            {
                return FileDropName.Content.ToString();
            }
            set
            {
                // A single underscore in WPF content marks an access key, so doubling it shows a
                // literal one; the getter returns the doubled text, e.g. "a_b" reads back as
                // "a__b".
                FileDropName.Content = value.Replace("_", "__");

            }
        }
        public Nullable<Boolean> IsChecked
        {
            get { return chkFileSelected.IsChecked; }
            set { chkFileSelected.IsChecked = value; }
        }

        #endregion

        public CustomCheckBox()
        {
            this.InitializeComponent();
        }

        public void HideAvailabilityColumn()
        {
            // Index 4 needs at least five column definitions in the grid.
            TheGrid.ColumnDefinitions[4].Width = new GridLength(0);
        }

        /// <summary>
        /// Each state sets MinWidth equal to its enum number.
        /// </summary>
        private void UpdateAvailableGraphic()
        {
            switch (fileAvailableState)
            {
                case available_state.asAvailable:
                    btnFileAvailable.MinWidth = 1; // uses minwidth as a quick way to select the color of the button
                    break;

                case available_state.asUnAvailable:
                    btnFileAvailable.MinWidth = 0;
                    break;

                case available_state.asFileMissing:
                    btnFileAvailable.MinWidth = 2;
                    break;
            }
        }

        private void chkFileSelected_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // prevents reflex to selected folder

            if (ItemCheckboxEvent_Click != null)
            {
                // The sender passed on is this control, not the inner checkbox.
                ItemCheckboxEvent_Click(this, e);
            }
        }

        void DoubleClickOverRide(object sender, MouseButtonEventArgs e)
        {
            // Marks double clicks handled so they travel no further.
            e.Handled = true;
        }

        void FileAvailableMouseDown(object sender, MouseButtonEventArgs e)
        {
            FileAvailableChangeInProgress = true;
            if (FileExists == true)
            {
                // Saves the value from before the flip so MouseLeave can undo it.
                PreviousFileIsAvailable = FileIsAvailable;
                FileIsAvailable = !FileIsAvailable;
            }

            e.Handled = true;
            if (FileAvailableEvent_Click != null)
            {
                // Subscribers already see the flipped state.
                FileAvailableEvent_Click(this, e);
            }
        }

        void FileAvailableMouseLeave(object sender, MouseEventArgs e)
        {
            if (FileExists == true && FileAvailableChangeInProgress == true)
            {
                // E.g. true, press sets false, leave before release sets true again; the flag
                // stays set, so later leaves restore the same value until MouseUp.
                FileIsAvailable = PreviousFileIsAvailable;
            }
            e.Handled = true;
        }

        void FileAvailableMouseUp(object sender, MouseButtonEventArgs e)
        {
            FileAvailableChangeInProgress = false;
            if (FileExists == true)
            {
                // Makes the flipped value the new baseline for later reverts.
                PreviousFileIsAvailable = FileIsAvailable;
            }
        }
    }
}
