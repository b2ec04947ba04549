/*
 * Ties the backup preferences view model to the page's time in the visual tree, and repositions
 * three popups whenever the settings window moves. Loaded calls Reopen and Unloaded calls Close,
 * so every return to the page through navigation reopens the view model. The messenger handler
 * runs on each SettingsWindowLocationChangedMessage and resets placement for popupRemoveTransfers,
 * popupRemoveFolders and popupSaveChanges in the same way.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Lorvevo.Desktop;
using Lorvevo.Desktop.Messages;
using Lorvevo.Windows.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;

namespace Lorvevo.Windows.Pages
{
    public partial class BackupPreferencesPage : Page
    {
        public BackupPreferencesPage()
        {
            InitializeComponent();
            // Loaded and Unloaded can each fire many times as the user navigates to and away from
            // the page, so Reopen and Close come in pairs. Both cast DataContext, so it must be a
            // BackupPreferencesViewModel or an InvalidCastException is thrown.
            Loaded += (s, e) => ((BackupPreferencesViewModel)DataContext).Reopen();
            Unloaded += (s, e) => ((BackupPreferencesViewModel)DataContext).Close();
            // The page is the recipient. The weak messenger does not keep the page alive on its
            // own.
            WeakReferenceMessenger.Default.Register<SettingsWindowLocationChangedMessage>(this, (r, m) =>
            {
                // WPF watches these placement properties. Pointing the popup at itself with
                // Relative, then back at the page with RelativePoint, makes it recompute where the
                // open popup sits: 160 right and 126 down from the page's top-left corner.
                this.popupRemoveTransfers.PlacementTarget = this.popupRemoveTransfers;
                this.popupRemoveTransfers.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                this.popupRemoveTransfers.HorizontalOffset = 160;
                this.popupRemoveTransfers.VerticalOffset = 126;
                this.popupRemoveTransfers.PlacementTarget = this;
                this.popupRemoveTransfers.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;

                this.popupRemoveTransfers.PlacementTarget = this.popupRemoveTransfers;
                this.popupRemoveTransfers.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                this.popupRemoveTransfers.HorizontalOffset = 160;
                this.popupRemoveTransfers.VerticalOffset = 126;
                this.popupRemoveTransfers.PlacementTarget = this;
                this.popupRemoveTransfers.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;

                // The same placement reset, applied to popupRemoveFolders.
                this.popupRemoveFolders.PlacementTarget = this.popupRemoveFolders;
                this.popupRemoveFolders.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                this.popupRemoveFolders.HorizontalOffset = 160;
                this.popupRemoveFolders.VerticalOffset = 126;
                this.popupRemoveFolders.PlacementTarget = this;
                this.popupRemoveFolders.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;

                this.popupRemoveFolders.PlacementTarget = this.popupRemoveFolders;
                this.popupRemoveFolders.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                this.popupRemoveFolders.HorizontalOffset = 160;
                this.popupRemoveFolders.VerticalOffset = 126;
                this.popupRemoveFolders.PlacementTarget = this;
                this.popupRemoveFolders.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;

                // The same placement reset, applied to popupSaveChanges.
                this.popupSaveChanges.PlacementTarget = this.popupSaveChanges;
                this.popupSaveChanges.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                this.popupSaveChanges.HorizontalOffset = 160;
                this.popupSaveChanges.VerticalOffset = 126;
                this.popupSaveChanges.PlacementTarget = this;
                this.popupSaveChanges.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;

                this.popupSaveChanges.PlacementTarget = this.popupSaveChanges;
                this.popupSaveChanges.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                this.popupSaveChanges.HorizontalOffset = 160;
                this.popupSaveChanges.VerticalOffset = 126;
                this.popupSaveChanges.PlacementTarget = this;
                this.popupSaveChanges.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
            });
        }
    }
}
