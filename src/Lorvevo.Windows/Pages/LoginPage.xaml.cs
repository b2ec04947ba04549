/*
 * Sends every password box change to the view model, because PasswordBox.Password cannot be
 * data-bound.
 */
using Lorvevo;
using Lorvevo.Windows.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    public partial class LoginPage : Page
    {
        public LoginPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The call is late-bound. DataContext must expose OnPasswordChanged(string) at run time.
        /// </summary>
        private void PassBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((dynamic)this.DataContext).OnPasswordChanged(((PasswordBox)sender).Password);
        }
    }
}
