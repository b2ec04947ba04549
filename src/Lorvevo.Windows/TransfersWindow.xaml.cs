using System.Windows;
using Lorvevo.Windows.ViewModels;

namespace Lorvevo.Windows
{
    /// <summary>
    /// The queue of transfers, opened from the tray beside the taskbar.
    /// </summary>
    public partial class TransfersWindow : Window
    {
        public TransfersWindow()
        {
            InitializeComponent();
            Closed += (s, e) => ((TransfersViewModel)DataContext).Close();
        }

        /// <summary>
        /// Places the window beside the taskbar (the caller computes where, and whether the taskbar
        /// is at the top of the screen).
        /// </summary>
        public void SetDesiredPosition(double left, double top, double height, double width, bool isTop)
        {
            Left = left;
            Top = top;
            Height = height;
            Width = width;
        }
    }
}
