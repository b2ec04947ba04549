using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    /// <summary>
    /// Chooses the local folder of a download of albums and folders, then starts it.
    /// </summary>
    public partial class ManualDownloadsPage : Page
    {
        public ManualDownloadsPage()
        {
            InitializeComponent();
        }
    }
}
