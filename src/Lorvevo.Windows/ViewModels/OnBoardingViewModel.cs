/*
 * Steps through a three-page onboarding sequence with PageIndex counting taps. The constructor
 * shows the first page's title and text, and the first two taps switch to the second and third
 * pages. The third tap records the "onboarding_shown" setting and navigates the main frame to
 * TransferModePage.
 */
using Lorvevo.Desktop.Resources;
using Lorvevo.Windows.Pages;
using System;
using Command = Microsoft.Maui.Controls.Command;

namespace Lorvevo.Windows.ViewModels
{
    internal class OnBoardingViewModel : BaseViewModel
    {
        private string _title;
        private string _bodyText;
        private int _pageIndex;
        public Command TappedCommand { get; private set; }


        public OnBoardingViewModel()
        {
            PageIndex = 0;
            BodyText = DesktopStrings.on_boarding_text_1;
            Title = DesktopStrings.on_boarding_title_1;
            TappedCommand = new Command(OnTapped);
        }

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public string BodyText
        {
            get { return _bodyText; }
            set { SetProperty(ref _bodyText, value); }
        }

        public int PageIndex
        {
            get { return _pageIndex; }
            set { SetProperty(ref _pageIndex, value); }
        }

        /// <summary>
        /// Trace: index 0 shows page 2 and becomes 1; index 1 shows page 3 and becomes 2; index 2
        /// saves the setting, navigates and becomes 3. Any later tap repeats that last branch. If
        /// an exception is thrown, the increment is skipped.
        /// </summary>
        private void OnTapped()
        {
            try
            {
                if (PageIndex == 0)
                {
                    BodyText = DesktopStrings.on_boarding_text_2;
                    Title = DesktopStrings.on_boarding_title_2;
                }
                else if (PageIndex == 1)
                {
                    BodyText = DesktopStrings.on_boarding_text_3;
                    Title = DesktopStrings.on_boarding_title_3;
                }
                else
                {
                    // The setting is stored as the string "true", not as a bool.
                    App.AppSettings.Set<string>("onboarding_shown", "true");
                    SettingsWindow.Instance.MainFrame.Navigate(new Uri("Pages/TransferModePage.xaml", UriKind.RelativeOrAbsolute));
                }
                PageIndex++;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("OnBoardingViewModel.OnTapped", ex);
            }
        }


    }
}
