/*
 * Page code-behind whose constructor only builds the layout defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    public partial class ManualTransfersPage : Page
    {
        public ManualTransfersPage()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
