using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    /// <summary>
    /// Explains the manual transfers.
    /// </summary>
    public partial class HelpManualPage : Page
    {
        public HelpManualPage()
        {
            InitializeComponent();
        }
    }
}
