/*
 * Gives the view model the navigation service of NavigatableFrame, so the view model can navigate
 * inside that frame.
 */
using Lorvevo.Windows.ViewModels;
using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    public partial class MainTabbedPage : Page
    {
        public MainTabbedPage()
        {
            this.InitializeComponent();
            ((BaseViewModel)this.DataContext).SetNavigation(NavigatableFrame.NavigationService);
        }
    }
}
