using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    /// <summary>
    /// The three onboarding steps shown after the first login.
    /// </summary>
    public partial class OnBoardingPage : Page
    {
        public OnBoardingPage()
        {
            InitializeComponent();
        }
    }
}
