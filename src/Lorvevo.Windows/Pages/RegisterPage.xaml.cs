/*
 * Sends the password box and the confirmation box to the view model on every change, because
 * PasswordBox.Password cannot be data-bound.
 */
using Lorvevo.Windows.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    public partial class RegisterPage : Page
    {
        public RegisterPage()
        {
            InitializeComponent();
        }

        private void PassBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((dynamic)this.DataContext).OnPasswordChanged(((PasswordBox)sender).Password);
        }

        /// <summary>
        /// Late-bound like the password handler. DataContext needs OnPasswordConfirmChanged(string)
        /// at run time, or a binder exception is thrown.
        /// </summary>
        private void PassBoxConfirm_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((dynamic)this.DataContext).OnPasswordConfirmChanged(((PasswordBox)sender).Password);
        }
    }
}
