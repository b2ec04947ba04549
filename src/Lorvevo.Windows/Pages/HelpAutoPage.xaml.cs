using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    /// <summary>
    /// Explains the automatic backup.
    /// </summary>
    public partial class HelpAutoPage : Page
    {
        public HelpAutoPage()
        {
            InitializeComponent();
        }
    }
}
