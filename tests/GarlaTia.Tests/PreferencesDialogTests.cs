/*
 * Drives the Preferences dialog from code: it shows the dialog, ticks a checkbox found by control
 * name and clicks OK or Cancel. It then checks both the PreferencesData passed in and a fresh one
 * read from disk. OK is expected to store the change in both places, and Cancel to leave both
 * unchanged.
 */
using System.Windows.Forms;
using Xunit;

namespace GarlaTia.Tests
{
    /// <summary>
    /// The Windows Forms dialog opens a real window, so under Linux these need a display (Xvfb).
    /// </summary>
    public class PreferencesDialogTests
    {
        /// <summary>
        /// Find with true also searches nested containers. The [0] throws if no control has that
        /// name, so renaming a checkbox breaks this helper.
        /// </summary>
        private static void ClickAfterTicking(Preferences dialog, string checkBoxName, IButtonControl button)
        {
            dialog.Show();
            ((CheckBox)dialog.Controls.Find(checkBoxName, true)[0]).Checked = true;
            button.PerformClick();
        }

        [Fact]
        public void OkSavesTheEditsAndCancelDropsThem()
        {
            PreferencesData preferences = new PreferencesData();
            preferences.AddDateToFilename = false;
            preferences.HideFilenames = false;
            // Both flags start as false and are saved, so ticking a box is a visible change.
            preferences.SavePreferences();

            using (Preferences dialog = new Preferences(preferences))
            {
                ClickAfterTicking(dialog, "checkBoxAppendDate", dialog.AcceptButton);
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
            }
            Assert.True(preferences.AddDateToFilename);
            // A new instance reads the file, so this shows that OK also saved to disk.
            Assert.True(new PreferencesData().AddDateToFilename);

            using (Preferences dialog = new Preferences(preferences))
            {
                ClickAfterTicking(dialog, "checkBoxAnonymousFilenames", dialog.CancelButton);
                Assert.Equal(DialogResult.Cancel, dialog.DialogResult);
            }
            Assert.False(preferences.HideFilenames);
            // Neither the object in memory nor the file picked up the ticked box.
            Assert.False(new PreferencesData().HideFilenames);
        }
    }
}
