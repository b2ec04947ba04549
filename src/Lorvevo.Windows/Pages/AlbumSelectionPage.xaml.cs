/*
 * Hosts the album selection view and keeps its two create popups placed on the page when the
 * settings window moves. The constructor subscribes to the view model's Closing event and to
 * SettingsWindowLocationChangedMessage. The Closing handler removes both, so a closed page stops
 * reacting to window moves.
 */
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;
using Lorvevo.Windows.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Lorvevo.Windows.Pages
{
    public partial class AlbumSelectionPage : Page
    {
        public AlbumSelectionPage()
        {
            InitializeComponent();
            ((AlbumSelectionViewModel)this.DataContext).Closing += AlbumSelectionPage_Closing;

            // An open popup stays where it was when the window moves. Switching target and mode
            // away and back makes WPF recompute its position, and RelativePoint puts its top-left
            // corner 160 right and 126 down from the page's corner.
            WeakReferenceMessenger.Default.Register<SettingsWindowLocationChangedMessage>(this, (r, m) =>
            {
                this.popupCreateAlbum.PlacementTarget = this.popupCreateAlbum;
                this.popupCreateAlbum.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                this.popupCreateAlbum.HorizontalOffset = 160;
                this.popupCreateAlbum.VerticalOffset = 126;
                this.popupCreateAlbum.PlacementTarget = this;
                this.popupCreateAlbum.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;

                this.popupCreateFolder.PlacementTarget = this.popupCreateFolder;
                this.popupCreateFolder.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                this.popupCreateFolder.HorizontalOffset = 160;
                this.popupCreateFolder.VerticalOffset = 126;
                this.popupCreateFolder.PlacementTarget = this;
                this.popupCreateFolder.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
            });
        }

        /// <summary>
        /// Removes itself from Closing before unregistering, so a second Closing raised by the same
        /// view model does not reach this page again.
        /// </summary>
        private void AlbumSelectionPage_Closing(object sender, EventArgs e)
        {
            ((AlbumSelectionViewModel)this.DataContext).Closing -= AlbumSelectionPage_Closing;
            WeakReferenceMessenger.Default.Unregister<SettingsWindowLocationChangedMessage>(this);
        }
    }
}
