using System.Windows;

namespace ZALDETOR.Dialogs {
    /// <summary>
    /// Shows the plug-in's about text.
    /// </summary>
    public partial class AboutDialog : Window {
        public AboutDialog() {
            InitializeComponent();
            AboutText.Text = ZALDETOR.Resources.about; // plain "Resources" is the window's ResourceDictionary
        }

        /// <summary>
        /// Closes without setting DialogResult; the dialog only shows text.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
