/*
 * Prompt that shows a path and asks for a name for it; the Add button is switched off whenever the
 * name box is blank and on otherwise, and Add or Cancel set DialogResult and hide the window so
 * the caller can then read URLName.
 */
using System.Windows;

namespace GarlaTia
{
	public partial class URLDialogBox : Window
	{
        public URLDialogBox(string path)
		{
			this.InitializeComponent();

            this.labelURLPath.Content = path;
        }

        private void CancelClose(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Hide();
        }

        private void AddClose(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Hide();
        }

        public string URLName
        {
            get
            {
                return this.textBoxURLName.Text;
            }
            set
            {
                return;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Activate();
            this.textBoxURLName.Focus();
        }

        private void textBoxURLName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Whitespace-only input counts as blank, so Add stays disabled.
            if (this.textBoxURLName.Text.Trim().Length == 0)
            {
                this.buttonAdd.IsEnabled = false;
            }
            else
            {
                this.buttonAdd.IsEnabled = true;
            }
        }

        private void Window_Initialized(object sender, System.EventArgs e)
        {
            this.Focus();
        }
    }
}
