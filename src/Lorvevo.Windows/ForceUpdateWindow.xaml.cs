using System.Windows;

namespace Lorvevo.Windows
{
    /// <summary>
    /// Shown when this build is below the minimum one: the only way on is to install the update, and
    /// closing the window ends the program.
    /// </summary>
    public partial class ForceUpdateWindow : Window
    {
        public ForceUpdateWindow()
        {
            InitializeComponent();
            Closed += (s, e) => Application.Current.Shutdown();
        }
    }
}
