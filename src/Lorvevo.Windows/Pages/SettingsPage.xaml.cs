/*
 * Code-behind for the settings page: it loads the XAML and, whenever a
 * SettingsWindowLocationChangedMessage arrives, re-applies the placement of the save-changes
 * popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Windows.Pages
{
    /// <summary>
    /// Settings tabs content
    /// </summary>
    public partial class SettingsPage : Page
    {
        public SettingsPage()
        {
            InitializeComponent();

            // The page registers itself as recipient with the weak reference messenger, which does
            // not keep the page alive; each message runs the handler below.
            WeakReferenceMessenger.Default.Register<SettingsWindowLocationChangedMessage>(this, (r, m) =>
            {
                // The handler switches the popup's target between itself and the page and its mode
                // between Relative and RelativePoint, with offsets 160 and 126, ending with the
                // page as target in RelativePoint mode, so the popup is repositioned relative to
                // the page.
                popupSaveChanges.PlacementTarget = popupSaveChanges;
                popupSaveChanges.Placement = PlacementMode.Relative;
                popupSaveChanges.HorizontalOffset = 160;
                popupSaveChanges.VerticalOffset = 126;
                popupSaveChanges.PlacementTarget = this;
                popupSaveChanges.Placement = PlacementMode.RelativePoint;
                popupSaveChanges.PlacementTarget = popupSaveChanges;
                popupSaveChanges.Placement = PlacementMode.Relative;
                popupSaveChanges.HorizontalOffset = 160;
                popupSaveChanges.VerticalOffset = 126;
                popupSaveChanges.PlacementTarget = this;
                popupSaveChanges.Placement = PlacementMode.RelativePoint;
            });
        }
    }
}
