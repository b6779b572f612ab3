/*
 * A modal dialog that edits a PreferencesData object. The constructor loads the object's values
 * into the controls. OK writes every control back into the object and calls SavePreferences.
 * Cancel closes without writing anything. The folder box is read-only, so the Browse folder picker
 * is the only way to change the directory.
 */
using System;
using System.Windows.Forms;

namespace GarlaTia
{
    public class Preferences : System.Windows.Forms.Form
    {
        /// <summary>
        /// Changed only by the OK handler. Opening and then cancelling leaves its values as they
        /// were.
        /// </summary>
        private PreferencesData mPrefs;

        #region Windows Forms Designer Generated Code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                if (components != null)
                    components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// The container for Designer-managed components.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textBoxWorkingDirectory;
        private System.Windows.Forms.Button buttonPrefsBrowse;
        private System.Windows.Forms.CheckBox checkBoxRequireFilename;
        private System.Windows.Forms.CheckBox checkBoxAppendDate;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialogPreferences;
        private System.Windows.Forms.Button buttonCancelPreferences;
        private System.Windows.Forms.Button buttonOKPreferences;
        private System.Windows.Forms.NumericUpDown numericUpDownDelay;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox checkBoxMinimizeDelay;
        private System.Windows.Forms.CheckBox checkBoxAnonymousFilenames;
        private System.Windows.Forms.CheckBox checkBoxShowConfirmation;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.textBoxWorkingDirectory = new System.Windows.Forms.TextBox();
            this.buttonPrefsBrowse = new System.Windows.Forms.Button();
            this.checkBoxRequireFilename = new System.Windows.Forms.CheckBox();
            this.checkBoxAppendDate = new System.Windows.Forms.CheckBox();
            this.folderBrowserDialogPreferences = new System.Windows.Forms.FolderBrowserDialog();
            this.buttonCancelPreferences = new System.Windows.Forms.Button();
            this.buttonOKPreferences = new System.Windows.Forms.Button();
            this.numericUpDownDelay = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.checkBoxAnonymousFilenames = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.checkBoxShowConfirmation = new System.Windows.Forms.CheckBox();
            this.checkBoxMinimizeDelay = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownDelay)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(18, 67);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(103, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Default file directory:";
            // 
            // textBoxWorkingDirectory
            // 
            this.textBoxWorkingDirectory.Location = new System.Drawing.Point(18, 83);
            this.textBoxWorkingDirectory.Name = "textBoxWorkingDirectory";
            this.textBoxWorkingDirectory.ReadOnly = true;
            this.textBoxWorkingDirectory.Size = new System.Drawing.Size(306, 20);
            this.textBoxWorkingDirectory.TabIndex = 1;
            // 
            // buttonPrefsBrowse
            // 
            this.buttonPrefsBrowse.AutoSize = true;
            this.buttonPrefsBrowse.Location = new System.Drawing.Point(330, 83);
            this.buttonPrefsBrowse.Name = "buttonPrefsBrowse";
            this.buttonPrefsBrowse.Size = new System.Drawing.Size(75, 23);
            this.buttonPrefsBrowse.TabIndex = 2;
            this.buttonPrefsBrowse.Text = "Browse...";
            this.buttonPrefsBrowse.UseVisualStyleBackColor = true;
            this.buttonPrefsBrowse.Click += new System.EventHandler(this.buttonPrefsBrowse_Click);
            // 
            // checkBoxRequireFilename
            // 
            this.checkBoxRequireFilename.AutoSize = true;
            this.checkBoxRequireFilename.Checked = true;
            this.checkBoxRequireFilename.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxRequireFilename.Location = new System.Drawing.Point(21, 19);
            this.checkBoxRequireFilename.Name = "checkBoxRequireFilename";
            this.checkBoxRequireFilename.Size = new System.Drawing.Size(219, 17);
            this.checkBoxRequireFilename.TabIndex = 3;
            this.checkBoxRequireFilename.Text = "&Require files to be named before sending";
            this.checkBoxRequireFilename.UseVisualStyleBackColor = true;
            // 
            // checkBoxAppendDate
            // 
            this.checkBoxAppendDate.AutoSize = true;
            this.checkBoxAppendDate.Location = new System.Drawing.Point(21, 42);
            this.checkBoxAppendDate.Name = "checkBoxAppendDate";
            this.checkBoxAppendDate.Size = new System.Drawing.Size(146, 17);
            this.checkBoxAppendDate.TabIndex = 4;
            this.checkBoxAppendDate.Text = "&Append date to filenames upon save";
            this.checkBoxAppendDate.UseVisualStyleBackColor = true;
            // 
            // buttonCancelPreferences
            // 
            this.buttonCancelPreferences.AutoSize = true;
            this.buttonCancelPreferences.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancelPreferences.Location = new System.Drawing.Point(362, 275);
            this.buttonCancelPreferences.Name = "buttonCancelPreferences";
            this.buttonCancelPreferences.Size = new System.Drawing.Size(75, 23);
            this.buttonCancelPreferences.TabIndex = 5;
            this.buttonCancelPreferences.Text = "&Cancel";
            this.buttonCancelPreferences.UseVisualStyleBackColor = true;
            this.buttonCancelPreferences.Click += new System.EventHandler(this.buttonCancelPreferences_Click);
            // 
            // buttonOKPreferences
            // 
            this.buttonOKPreferences.AutoSize = true;
            this.buttonOKPreferences.Location = new System.Drawing.Point(281, 275);
            this.buttonOKPreferences.Name = "buttonOKPreferences";
            this.buttonOKPreferences.Size = new System.Drawing.Size(75, 23);
            this.buttonOKPreferences.TabIndex = 6;
            this.buttonOKPreferences.Text = "&OK";
            this.buttonOKPreferences.UseVisualStyleBackColor = true;
            this.buttonOKPreferences.Click += new System.EventHandler(this.buttonOKPreferences_Click);
            // 
            // numericUpDownDelay
            // 
            this.numericUpDownDelay.AutoSize = true;
            this.numericUpDownDelay.Location = new System.Drawing.Point(236, 19);
            this.numericUpDownDelay.Minimum = 1;
            this.numericUpDownDelay.Name = "numericUpDownDelay";
            this.numericUpDownDelay.Size = new System.Drawing.Size(41, 20);
            this.numericUpDownDelay.TabIndex = 7;
            this.numericUpDownDelay.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericUpDownDelay.Value = 10;
            this.numericUpDownDelay.ValueChanged += new System.EventHandler(this.numericUpDownDelay_ValueChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(280, 21);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(103, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "seconds of inactivity";
            // 
            // groupBox1
            // 
            this.groupBox1.AutoSize = true;
            this.groupBox1.Controls.Add(this.checkBoxAnonymousFilenames);
            this.groupBox1.Controls.Add(this.checkBoxAppendDate);
            this.groupBox1.Controls.Add(this.checkBoxRequireFilename);
            this.groupBox1.Location = new System.Drawing.Point(16, 24);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(418, 102);
            this.groupBox1.TabIndex = 10;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Files Received";
            // 
            // checkBoxAnonymousFilenames
            // 
            this.checkBoxAnonymousFilenames.AutoSize = true;
            this.checkBoxAnonymousFilenames.Location = new System.Drawing.Point(21, 66);
            this.checkBoxAnonymousFilenames.Name = "checkBoxAnonymousFilenames";
            this.checkBoxAnonymousFilenames.Size = new System.Drawing.Size(253, 17);
            this.checkBoxAnonymousFilenames.TabIndex = 5;
            this.checkBoxAnonymousFilenames.Text = "Display anonymous filenames (File 1, File 2, etc.)";
            this.checkBoxAnonymousFilenames.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.AutoSize = true;
            this.groupBox2.Controls.Add(this.checkBoxShowConfirmation);
            this.groupBox2.Controls.Add(this.numericUpDownDelay);
            this.groupBox2.Controls.Add(this.checkBoxMinimizeDelay);
            this.groupBox2.Controls.Add(this.textBoxWorkingDirectory);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Controls.Add(this.buttonPrefsBrowse);
            this.groupBox2.Location = new System.Drawing.Point(16, 144);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(418, 125);
            this.groupBox2.TabIndex = 11;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "General";
            // 
            // checkBoxShowConfirmation
            // 
            this.checkBoxShowConfirmation.AutoSize = true;
            this.checkBoxShowConfirmation.Location = new System.Drawing.Point(17, 44);
            this.checkBoxShowConfirmation.Name = "checkBoxShowConfirmation";
            this.checkBoxShowConfirmation.Size = new System.Drawing.Size(190, 17);
            this.checkBoxShowConfirmation.TabIndex = 10;
            this.checkBoxShowConfirmation.Text = "Display warning when deleting files";
            this.checkBoxShowConfirmation.UseVisualStyleBackColor = true;
            // 
            // checkBoxMinimizeDelay
            // 
            this.checkBoxMinimizeDelay.AutoSize = true;
            this.checkBoxMinimizeDelay.Location = new System.Drawing.Point(18, 20);
            this.checkBoxMinimizeDelay.Name = "checkBoxMinimizeDelay";
            this.checkBoxMinimizeDelay.Size = new System.Drawing.Size(211, 17);
            this.checkBoxMinimizeDelay.TabIndex = 9;
            this.checkBoxMinimizeDelay.Text = "Automatically minimize NEO Share after";
            this.checkBoxMinimizeDelay.UseVisualStyleBackColor = true;
            // 
            // Preferences
            // 
            this.AcceptButton = this.buttonOKPreferences;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.CancelButton = this.buttonCancelPreferences;
            this.ClientSize = new System.Drawing.Size(449, 306);
            this.ControlBox = false;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.buttonOKPreferences);
            this.Controls.Add(this.buttonCancelPreferences);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "Preferences";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Preferences";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownDelay)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        public Preferences(PreferencesData inPrefs)
        {
            mPrefs = inPrefs;
            // The controls are created here, so this call must come before the assignments below,
            // which would otherwise hit null fields.
            InitializeComponent();
            textBoxWorkingDirectory.Text = inPrefs.WorkingDirectory;
            checkBoxRequireFilename.Checked = inPrefs.RequireFilename;
            checkBoxAppendDate.Checked = inPrefs.AddDateToFilename;
            checkBoxMinimizeDelay.Checked = inPrefs.Minimize;
            // NumericUpDown.Value throws ArgumentOutOfRangeException outside Minimum..Maximum.
            // Minimum is 1 and Maximum keeps its default of 100, so a stored delay of 0 or 150
            // would throw while the dialog is being built.
            numericUpDownDelay.Value = inPrefs.MinimizeDelay;
            checkBoxAnonymousFilenames.Checked = inPrefs.HideFilenames;
            checkBoxShowConfirmation.Checked = inPrefs.ShowConfirmation;
        }

        private void buttonPrefsBrowse_Click(object sender, System.EventArgs e)
        {
            folderBrowserDialogPreferences.Description = "Select the folder for NEO Share files.";
            // If the picker is dismissed, the text box keeps the folder it had, so OK saves the
            // previous directory.
            DialogResult result = folderBrowserDialogPreferences.ShowDialog();
            if (result == DialogResult.OK)
            {
                textBoxWorkingDirectory.Text = folderBrowserDialogPreferences.SelectedPath;
            }
        }

        private void buttonCancelPreferences_Click(object sender, System.EventArgs e)
        {
            // This button is also the form's CancelButton, so pressing Escape ends here too.
            DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void buttonOKPreferences_Click(object sender, System.EventArgs e)
        {
            mPrefs.AddDateToFilename = checkBoxAppendDate.Checked;
            mPrefs.Minimize = checkBoxMinimizeDelay.Checked;
            // Value is a decimal. The control shows no decimal places, so the cast yields a whole
            // number from 1 to 100.
            mPrefs.MinimizeDelay = (int)numericUpDownDelay.Value;
            mPrefs.RequireFilename = checkBoxRequireFilename.Checked;
            mPrefs.WorkingDirectory = textBoxWorkingDirectory.Text;
            mPrefs.HideFilenames = checkBoxAnonymousFilenames.Checked;
            mPrefs.ShowConfirmation = checkBoxShowConfirmation.Checked;
            // Every field is assigned before saving, so the saved preferences include all of this
            // dialog's choices.
            mPrefs.SavePreferences();

            // The OK button has no preset DialogResult, unlike Cancel, so it is set here. Pressing
            // Enter reaches this handler as well, because this is the AcceptButton.
            DialogResult = DialogResult.OK;
            this.Close();
        }

        private void numericUpDownDelay_ValueChanged(object sender, EventArgs e)
        {

        }
    }
}
