using System.Windows;

namespace EltaTo
{
    /// <summary>
    /// Asks for the admin password. OK closes the dialog with a true DialogResult; Password holds
    /// what was typed.
    /// </summary>
    public partial class PasswordDialog : Window
    {
        public PasswordDialog()
        {
            InitializeComponent();
            Loaded += (_, _) => PwdBox.Focus();
        }

        public string Password => PwdBox.Password;

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
