using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    /// <summary>
    /// Lets the user choose between manual transfers and the automatic backup.
    /// </summary>
    public partial class TransferModePage : Page
    {
        public TransferModePage()
        {
            InitializeComponent();
        }
    }
}
