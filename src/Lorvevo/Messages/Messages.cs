using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Lorvevo.Desktop.Messages
{
    /// <summary>The settings window moved: popups re-anchor to it.</summary>
    public class SettingsWindowLocationChangedMessage
    {
    }

    /// <summary>The settings window lost the focus: open create popups close.</summary>
    public class SettingsWindowDeactivatedMessage
    {
    }

    /// <summary>Tasks or files were added to or removed from the transfer queue in the database.</summary>
    public class TransfersQueueUpdatedMessage
    {
    }

    /// <summary>A download found no file to download.</summary>
    public class NoFilesFoundToDownloadMessage
    {
    }

    /// <summary>The PAUSED setting changed: the tray menu shows Pause or Resume.</summary>
    public class UpdateContextMenuMessage
    {
    }

    /// <summary>The automatic backup queued files.</summary>
    public class TransfersAddedAutoMessage
    {
    }

    /// <summary>The sync folders changed in the database.</summary>
    public class RefreshSyncFoldersMessage
    {
    }

    /// <summary>The backup state of a local path changed (empty: every path).</summary>
    public class RefreshIconOverlayMessage : ValueChangedMessage<string>
    {
        public RefreshIconOverlayMessage(string path)
            : base(path)
        {
        }
    }
}
