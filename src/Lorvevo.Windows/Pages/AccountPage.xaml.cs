using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    /// <summary>
    /// Account tab: storage used, version and update, links, download of the whole space, logout.
    /// </summary>
    public partial class AccountPage : Page
    {
        public AccountPage()
        {
            InitializeComponent();
        }
    }
}
