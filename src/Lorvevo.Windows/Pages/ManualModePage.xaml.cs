/*
 * Keeps the page's popupNoImages placed on the page by resetting its placement each time a
 * SettingsWindowLocationChangedMessage arrives.
 */
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;
using System.Windows;
using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    public partial class ManualModePage : Page
    {
        public ManualModePage()
        {
            InitializeComponent();
            // The page is the recipient. The weak messenger does not keep the page alive on its
            // own.
            WeakReferenceMessenger.Default.Register<SettingsWindowLocationChangedMessage>(this, (r, m) =>
            {
                // An open popup stays put when its window moves. Swapping target and mode away and
                // back makes WPF recompute its position, and RelativePoint sets its top-left 160
                // right and 126 down from the page's top-left corner.
                this.popupNoImages.PlacementTarget = this.popupNoImages;
                this.popupNoImages.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                this.popupNoImages.HorizontalOffset = 160;
                this.popupNoImages.VerticalOffset = 126;
                this.popupNoImages.PlacementTarget = this;
                this.popupNoImages.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;

                this.popupNoImages.PlacementTarget = this.popupNoImages;
                this.popupNoImages.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                this.popupNoImages.HorizontalOffset = 160;
                this.popupNoImages.VerticalOffset = 126;
                this.popupNoImages.PlacementTarget = this;
                this.popupNoImages.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
            });
        }
    }
}
