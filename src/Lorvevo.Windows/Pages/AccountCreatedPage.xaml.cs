using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    /// <summary>
    /// Welcome page shown once an account has been created.
    /// </summary>
    public partial class AccountCreatedPage : Page
    {
        public AccountCreatedPage()
        {
            InitializeComponent();
        }
    }
}
