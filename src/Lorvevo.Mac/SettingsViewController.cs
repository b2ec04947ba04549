/*
 * Loads the user's preferences asynchronously after the view loads and fills the labels and
 * checkboxes from them. The pending upload and download destinations are kept in fields until
 * saved. The Save button's disabled state doubles as the unsaved-changes flag that HasChanges
 * reports. SaveChanges writes everything back, updates launch-at-login and, only when the badge
 * choice differs from the shared suite defaults, flips that flag and restarts the Finder
 * extension. IsBusy keeps a save or a folder pick from starting while another is running.
 */
namespace Lorvevo.Mac;

[Register("SettingsViewController")]
public class SettingsViewController : BaseViewController, ISettingsChanger
{
	/// <summary>
	/// Pending upload destination from preferences or the edit callback, stored with any
	/// "&lt;-|#|-&gt;" tokens intact; they become "/" only in the label.
	/// </summary>
	private string? _defaultUpload;
	/// <summary>
	/// Pending download folder path, written to preferences only by SaveChanges.
	/// </summary>
	private string? _defaultDownload;

	/// <summary>
	/// Invoked without a null check when the edit-upload button is pressed, so it has to be
	/// assigned before then.
	/// </summary>
	public BackupPreferencesViewController.EditDestinationDelegate EditDefaultUpload { get; set; }

	public SettingsViewController(NativeHandle handle) : base(handle)
	{
		Initialize();
	}

	[Export("initWithCoder:")]
	public SettingsViewController(NSCoder coder) : base(coder)
	{
		Initialize();
	}

	/// <summary>
	/// Loads the SettingsView nib from the main bundle; the other two constructors serve
	/// native-handle wrapping and archive decoding.
	/// </summary>
	public SettingsViewController() : base("SettingsView", NSBundle.MainBundle)
	{
		Initialize();
	}

	void Initialize()
	{
	}

	/// <summary>
	/// Typed view accessor; the cast throws if the loaded root view is not a SettingsView.
	/// </summary>
	public new SettingsView View => (SettingsView)base.View!;

	public override void ViewDidLoad()
	{
		base.ViewDidLoad();

		// Apply
		lblTitle.StringValue = DesktopStrings.desktop_settings_title;
		lblStartup.StringValue = DesktopStrings.desktop_settings_startup;
		lblStatusIcons.StringValue = DesktopStrings.desktop_settings_icon_status;
		cbStartup.CheckedChanged += CbStartup_CheckedChanged;
		cbStatusIcons.CheckedChanged += CbStatusIcons_CheckedChanged;

		lblDefaultUploadTitle.StringValue = DesktopStrings.desktop_default_destination;
		lblDefaultUploadTitle.SetLineSpacing(4, 17, NSTextAlignment.Left);
		// Left blank until Init fills it once preferences arrive.
		lblDefaultUpload.StringValue = string.Empty;

		lblDefaultDownloadsTitle.StringValue = DesktopStrings.desktop_default_download;
		lblDefaultDownloadsTitle.SetLineSpacing(4, 17, NSTextAlignment.Left);
		lblDefaultDownload.StringValue = string.Empty;

		// Bind
		btnEditDefaultDownload.SetText(DesktopStrings.desktop_preferences_edit);
		btnEditDefaultDownload.Activated += BtnEditDefaultDownload_Activated;

		btnEditDefaultUpload.SetText(DesktopStrings.desktop_preferences_edit);
		btnEditDefaultUpload.Activated += BtnEditDefaultUpload_Activated;

		btnCancel.SetText(DesktopStrings.cancel);
		btnCancel.Activated += BtnCancel_Activated;
		btnCancel.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);

		btnSave.SetText(DesktopStrings.save);
		btnSave.Activated += BtnSave_Activated;
		// Starts disabled so HasChanges reads false before any edit.
		btnSave.IsDisabled = true;

		// Not awaited so ViewDidLoad returns at once; failures go to SafeFireAndForget, and the
		// controls stay blank until preferences load.
		Init().SafeFireAndForget();
	}

	async Task Init()
	{
		UserPreferences userPreferences = await AppDelegate.GetCurrentUserPrefs();

		_defaultUpload = userPreferences.DefaultDestination;
		_defaultDownload = userPreferences.DefaultDownload;

		// For display only, for example "A<-|#|->B" shows as "A/B"; the tooltip repeats the text
		// in case the label truncates it.
		lblDefaultUpload.StringValue = _defaultUpload.Replace("<-|#|->", "/");
		lblDefaultUpload.ToolTip = lblDefaultUpload.StringValue;

		lblDefaultDownload.StringValue = userPreferences.DefaultDownload;
		lblDefaultDownload.ToolTip = lblDefaultDownload.StringValue;

		cbStartup.Checked = userPreferences.LaunchStartup;
		NSUserDefaults userDefaultsGroup = new NSUserDefaults("S88763S2KV.digitalphoto.lorvevo.mac", NSUserDefaultsType.SuiteName);
		// The checkbox is the inverse of BADGES_OFF; an absent key reads as false, so badges start
		// checked.
		cbStatusIcons.Checked = !userDefaultsGroup.BoolForKey("BADGES_OFF");

		// Clears the dirty state after the programmatic Checked assignments above.
		btnSave.IsDisabled = true;
	}

	async void BtnSave_Activated(object? sender, EventArgs e)
	{
		// A second click during an awaited save is ignored; failures are logged rather than shown,
		// and finally always restores the button.
		if (IsBusy)
			return;

		IsBusy = true;
		btnSave.IsLoading = true;

		try
		{
			await SaveChanges();
		}
		catch (Exception ex)
		{
			AppDelegate.Analytics.LogException($"{nameof(SettingsViewController)}.Save", ex);
		}
		finally
		{
			IsBusy = false;
			btnSave.IsLoading = false;
		}
	}

	void BtnCancel_Activated(object? sender, EventArgs e)
	{
		try
		{
			AppDelegate.CloseSettingsWindow();
		}
		catch(Exception ex)
		{
			AppDelegate.Analytics.LogException($"{nameof(SettingsViewController)}.Cancel", ex);
		}
	}

	void BtnEditDefaultUpload_Activated(object? sender, EventArgs e)
	{
		// With exactly one album selected, its label is appended directly to the path, so base P
		// and album L give PL with no separator added; zero or several albums leave the path as
		// given. Save is enabled only when the result differs from the current value.
		EditDefaultUpload.Invoke(new Action<string, List<AlbumColumn>, List<FolderColumn>>((destinationPath, selectionAlbum, selectionFolder) =>
		{
			if (selectionAlbum.Count == 1)
				destinationPath += selectionAlbum[0].Label;

			if (!_defaultUpload!.Equals(destinationPath))
			{
				_defaultUpload = destinationPath;

				lblDefaultUpload.StringValue = _defaultUpload.Replace("<-|#|->", "/");
				lblDefaultUpload.ToolTip = lblDefaultUpload.StringValue;
				btnSave.IsDisabled = false;
			}
		}), null);
	}

	void BtnEditDefaultDownload_Activated(object? sender, EventArgs e)
	{
		if (IsBusy)
			return;

		IsBusy = true;

		try
		{
			var openPanel = new NSOpenPanel
			{
				Title = "Choose single directory",
				ShowsResizeIndicator = true,
				ShowsHiddenFiles = false,
				CanCreateDirectories = true,
				CanChooseFiles = false,
				CanChooseDirectories = true
			};

			// RunModal blocks until the panel closes; 1 is the OK response, so cancelling changes
			// nothing.
			if (openPanel.RunModal() == (int)NSModalResponse.OK)
			{
				var url = openPanel.Url;
				if (url is not null)
				{
					_defaultDownload = url.Path!;
					lblDefaultDownload.StringValue = url.Path!;
					lblDefaultDownload.ToolTip = lblDefaultDownload.StringValue;
					btnSave.IsDisabled = false;
				}
			}
		}
		catch (Exception ex)
		{
			AppDelegate.Analytics.LogException("SettingsViewController.EditDefaultDownload", ex);
		}
		finally
		{
			IsBusy = false;
		}
	}

	void CbStatusIcons_CheckedChanged(object? sender, bool e)
	{
		// Any toggle enables Save, even one that returns the box to its loaded value.
		btnSave.IsDisabled = false;
	}

	void CbStartup_CheckedChanged(object? sender, bool e)
	{
		btnSave.IsDisabled = false;
	}

	public bool HasChanges => !btnSave.IsDisabled;

	/// <summary>
	/// Mutates the shared preferences object, starts the save without awaiting it, then awaits the
	/// startup update.
	/// </summary>
	public async Task SaveChanges()
	{
		UserPreferences userPreferences = await AppDelegate.GetCurrentUserPrefs();
		userPreferences.DefaultDestination = _defaultUpload;
		userPreferences.DefaultDownload = _defaultDownload;
		userPreferences.ShowIconStatus = cbStatusIcons.Checked;
		userPreferences.LaunchStartup = cbStartup.Checked;

		AppDelegate.SaveCurrentUserPrefs().SafeFireAndForget();

		await AppDelegate.UpdateAppStartup();

		NSUserDefaults userDefaultsGroup = new NSUserDefaults("S88763S2KV.digitalphoto.lorvevo.mac", NSUserDefaultsType.SuiteName);

		// Writes only when the stored flag and the checkbox disagree. For example, BADGES_OFF
		// false with the box unchecked stores true and restarts the extension, so saving other
		// settings never restarts it.
		if (!userDefaultsGroup.BoolForKey("BADGES_OFF") != cbStatusIcons.Checked)
		{
			userDefaultsGroup.SetBool(!cbStatusIcons.Checked, "BADGES_OFF");
			userDefaultsGroup.Synchronize();
			await AppDelegate.Instance!.RestartFinderExtension();
		}

		// Reached only if every step succeeded; after an exception Save stays enabled and
		// HasChanges stays true.
		btnSave.IsDisabled = true;
	}

	[Outlet]
	Lorvevo.Mac.CustomViews.BackgroundButton btnCancel { get; set; }

	[Outlet]
	Lorvevo.Mac.CustomViews.BorderedButton btnEditDefaultDownload { get; set; }

	[Outlet]
	Lorvevo.Mac.CustomViews.BorderedButton btnEditDefaultUpload { get; set; }

	[Outlet]
	Lorvevo.Mac.CustomViews.BackgroundButton btnSave { get; set; }

	[Outlet]
	Lorvevo.Mac.CustomViews.CheckBoxButton cbStartup { get; set; }

	[Outlet]
	Lorvevo.Mac.CustomViews.CheckBoxButton cbStatusIcons { get; set; }

	[Outlet]
	AppKit.NSTextField lblDefaultDownload { get; set; }

	[Outlet]
	AppKit.NSTextField lblDefaultDownloadsTitle { get; set; }

	[Outlet]
	AppKit.NSTextField lblDefaultUpload { get; set; }

	[Outlet]
	AppKit.NSTextField lblDefaultUploadTitle { get; set; }

	[Outlet]
	AppKit.NSTextField lblStartup { get; set; }

	[Outlet]
	AppKit.NSTextField lblStatusIcons { get; set; }

	[Outlet]
	AppKit.NSTextField lblTitle { get; set; }

	/// <summary>
	/// Disposes each outlet and nulls it; the null checks make a repeated call do nothing.
	/// </summary>
	void ReleaseDesignerOutlets()
	{
		if (btnEditDefaultDownload != null)
		{
			btnEditDefaultDownload.Dispose();
			btnEditDefaultDownload = null;
		}

		if (btnEditDefaultUpload != null)
		{
			btnEditDefaultUpload.Dispose();
			btnEditDefaultUpload = null;
		}

		if (cbStartup != null)
		{
			cbStartup.Dispose();
			cbStartup = null;
		}

		if (cbStatusIcons != null)
		{
			cbStatusIcons.Dispose();
			cbStatusIcons = null;
		}

		if (lblDefaultDownload != null)
		{
			lblDefaultDownload.Dispose();
			lblDefaultDownload = null;
		}

		if (lblDefaultDownloadsTitle != null)
		{
			lblDefaultDownloadsTitle.Dispose();
			lblDefaultDownloadsTitle = null;
		}

		if (lblDefaultUpload != null)
		{
			lblDefaultUpload.Dispose();
			lblDefaultUpload = null;
		}

		if (lblDefaultUploadTitle != null)
		{
			lblDefaultUploadTitle.Dispose();
			lblDefaultUploadTitle = null;
		}

		if (lblStartup != null)
		{
			lblStartup.Dispose();
			lblStartup = null;
		}

		if (lblStatusIcons != null)
		{
			lblStatusIcons.Dispose();
			lblStatusIcons = null;
		}

		if (lblTitle != null)
		{
			lblTitle.Dispose();
			lblTitle = null;
		}

		if (btnCancel != null)
		{
			btnCancel.Dispose();
			btnCancel = null;
		}

		if (btnSave != null)
		{
			btnSave.Dispose();
			btnSave = null;
		}
	}
}
