/*
 * Fixed English texts for the desktop screens, each a static read-only property returning a
 * literal with no lookup by culture, so a wording change is an edit here. Some entries are
 * fragments or labels meant to sit next to other text, and several keys share the same text, so an
 * edit may need repeating across them.
 */
namespace Lorvevo.Desktop.Resources
{
    /// <summary>
    /// Texts of the desktop front ends.
    /// </summary>
    public static class DesktopStrings
    {
        public static string account_close => "Close";

        public static string account_contact_us => "Contact us";

        public static string account_copyright => "© Lorvevo. All rights reserved.";

        public static string account_created_important => "Important: keep your e-mail address and password, you will need them to sign in on your other devices.";

        public static string account_created_info_space => "Your Lorvevo space is ready";

        public static string account_created_message => "Back up your photos and files automatically and find them from any device.";

        public static string account_created_your_space => "Your space";

        public static string account_eula => "End-user licence agreement";

        /// <summary>
        /// account_gigabytes and account_terabytes are bare unit labels; FileToTransfer.FormatSize
        /// writes its own KB, MB and GB literals and does not use them.
        /// </summary>
        public static string account_gigabytes => "GB";

        public static string account_increase => "Increase my storage";

        public static string account_installed => "Installed version";

        public static string account_logout => "Log out";

        public static string account_look_update => "Look for an update";

        public static string account_new_available => "A new version is available";

        /// <summary>
        /// A lone lower-case word with no spaces, for joining two amounts, e.g. "12 GB" + " of " +
        /// "100 GB"; the spaces have to come from whoever joins them.
        /// </summary>
        public static string account_of => "of";

        public static string account_privacy => "Privacy policy";

        public static string account_terabytes => "TB";

        public static string account_terms => "Terms of use";

        /// <summary>
        /// Lower-case so it can stand inside a sentence; in meaning it matches
        /// StorageType.Unlimited and a SubscriptionResponse.DiskSpace of 0.
        /// </summary>
        public static string account_unlimited_storage => "unlimited storage";

        public static string account_up_to_date => "Up to date";

        public static string account_update => "Update";

        /// <summary>
        /// A sentence start with no trailing space or amount; the amount used has to be added after
        /// it.
        /// </summary>
        public static string account_you_used => "You used";

        /// <summary>
        /// album_selection_albums and album_selection_folders name the two kinds of remote
        /// destination, the items of AlbumsResponse and FoldersResponse.
        /// </summary>
        public static string album_selection_albums => "Albums";

        public static string album_selection_folders => "Folders";

        public static string album_selection_select_destination => "Choose the destination";

        public static string album_selection_select_download => "Choose what to download";

        /// <summary>
        /// The program's name is also written out inside desktop_settings_startup,
        /// force_update_text, on_boarding_text_1 and transfer_window_open_app, so a rename means
        /// editing those four too.
        /// </summary>
        public static string app_name => "Lorvevo Transfer";

        public static string backup_preferences_no_sources => "No folder is backed up yet.";

        public static string backup_preferences_not_transferring => "No transfer in progress";

        public static string backup_preferences_open_transfers => "Open transfers";

        public static string backup_preferences_please_add => "Please add a folder to back up.";

        /// <summary>
        /// Describes a folder under analysis; BackupService reports the folder it is scanning
        /// through CurrentSyncingFolder and SyncingFolderChanged.
        /// </summary>
        public static string backup_preferences_syncing_folder => "Analysing folder";

        /// <summary>
        /// backup_preferences_transfer_progress and backup_preferences_not_transferring are the two
        /// states of one idea, transfers running or not.
        /// </summary>
        public static string backup_preferences_transfer_progress => "Transfer in progress";

        public static string cancel => "Cancel";

        public static string confirm => "Confirm";

        /// <summary>
        /// The account_created_ and desktop_account_created_ texts name the values a
        /// RegisterResponse carries: the space (SpaceName) and its web address (PrivateURL).
        /// </summary>
        public static string desktop_account_created_address => "Your web address";

        /// <summary>
        /// Starts in lower case with "or", so it reads only as a continuation of the address text
        /// before it.
        /// </summary>
        public static string desktop_account_created_daldetro_link => "or open it from the Lorvevo website";

        public static string desktop_account_created_title => "Your account has been created";

        public static string desktop_account_created_your_email => "Your e-mail address";

        public static string desktop_create => "Create";

        /// <summary>
        /// Placeholder texts for the name field of a new album or folder; new_album and new_folder
        /// hold the short forms.
        /// </summary>
        public static string desktop_create_album_placeholder => "Name of the new album";

        public static string desktop_create_folder_placeholder => "Name of the new folder";

        /// <summary>
        /// Labels for UserPreferences.DefaultDestination (a remote path) and, next entry,
        /// UserPreferences.DefaultDownload (a local folder).
        /// </summary>
        public static string desktop_default_destination => "Default destination of uploads";

        public static string desktop_default_download => "Default folder for downloads";

        public static string desktop_login => "Sign in";

        public static string desktop_preferences_add_folder => "Add a folder";

        public static string desktop_preferences_destination => "Destination";

        public static string desktop_preferences_edit => "Edit";

        /// <summary>
        /// Same text as desktop_tab_backup_preferences, help_auto_title and on_boarding_title_2:
        /// four keys share "Automatic backup".
        /// </summary>
        public static string desktop_preferences_enable_backup => "Automatic backup";

        /// <summary>
        /// Worded for a sync folder whose local path is gone, the state kept in
        /// SyncFolder.SourceNotFound.
        /// </summary>
        public static string desktop_preferences_missing_folder => "Folder not found";

        public static string desktop_preferences_open => "Open";

        public static string desktop_preferences_select_folders => "Folders to back up";

        public static string desktop_preferences_source => "Source";

        public static string desktop_register_register => "Create my account";

        public static string desktop_register_title => "Create an account";

        /// <summary>
        /// Labels for UserPreferences.ShowIconStatus and, next entry,
        /// UserPreferences.LaunchStartup.
        /// </summary>
        public static string desktop_settings_icon_status => "Show the backup status on file icons";

        public static string desktop_settings_startup => "Start Lorvevo Transfer when I log in";

        public static string desktop_settings_title => "Settings";

        /// <summary>
        /// desktop_login reads "Sign in", while this key reads "Create an account", the same text
        /// as desktop_register_title; go by the text, not the key.
        /// </summary>
        public static string desktop_signin => "Create an account";

        public static string desktop_tab_account => "Account";

        public static string desktop_tab_backup_preferences => "Automatic backup";

        public static string desktop_tab_manual_transfers => "Manual transfers";

        public static string desktop_tab_settings => "Settings";

        /// <summary>
        /// Concerns a task of TransferType.DownloadAll, of which the text allows only one at a
        /// time.
        /// </summary>
        public static string download_all_already_ongoing => "Your whole space is already being downloaded.";

        public static string download_all_space => "Download my whole space";

        /// <summary>
        /// A fragment with no trailing space or name; what is being downloaded has to follow it,
        /// e.g. in a TransferTask.TaskName.
        /// </summary>
        public static string download_all_task_name => "Download of";

        public static string error => "Error";

        public static string error_check_internet => "Please check your internet connection.";

        /// <summary>
        /// Same text as CommonStrings.toast_error_something_wrong; the two copies stay alike only
        /// if edited together.
        /// </summary>
        public static string error_something_wrong => "Something went wrong. Please try again later.";

        /// <summary>
        /// Same text as account_eula.
        /// </summary>
        public static string eula_title => "End-user licence agreement";

        public static string force_update_text => "A new version of Lorvevo Transfer is required. Please update to go on.";

        public static string force_update_title => "Update required";

        /// <summary>
        /// Its promise matches BackupService: a new file, or one whose size or write time changed,
        /// is queued, but only for extensions in Utils.ImageExtensions.
        /// </summary>
        public static string help_auto_text => "Choose the folders of your computer to back up: every new or changed photo in them is sent to your Lorvevo space automatically.";

        public static string help_auto_title => "Automatic backup";

        public static string help_manual_text => "Choose photos or folders to send to an album or folder of your space, or choose albums and folders of your space to download.";

        public static string help_manual_title => "Manual transfers";

        public static string login_email => "E-mail address";

        public static string login_forgot_password => "Forgot your password?";

        public static string login_not_registered => "No account yet?";

        public static string login_password => "Password";

        public static string login_title => "Sign in to your Lorvevo space";

        public static string login_wrong_user_pass => "Wrong e-mail address or password.";

        public static string manual_downloads_click_help => "Click Edit to choose another folder.";

        public static string manual_downloads_destination => "Download to";

        public static string manual_downloads_title => "Download";

        public static string manual_mode_click_to_open => "Choose files or a folder to upload.";

        /// <summary>
        /// Speaks of photos and videos; the backup side likewise keeps only files whose extension
        /// is in Utils.ImageExtensions.
        /// </summary>
        public static string manual_mode_no_image_files => "None of the chosen files is a photo or a video.";

        public static string manual_mode_select_files => "Choose files";

        public static string manual_mode_select_folders => "Choose a folder";

        public static string manual_mode_title => "Upload";

        /// <summary>
        /// "Manual transfers" is the text of four keys: this one, manual_transfers_title,
        /// desktop_tab_manual_transfers and help_manual_title.
        /// </summary>
        public static string manual_transfers => "Manual transfers";

        public static string manual_transfers_download => "Download";

        public static string manual_transfers_text => "Upload photos to your space or download albums and folders from it.";

        public static string manual_transfers_title => "Manual transfers";

        public static string manual_transfers_upload => "Upload";

        public static string menu_my_space => "My space";

        /// <summary>
        /// menu_pause_transfers and menu_resume_transfers are the two states of one menu action;
        /// pause and resume are the short forms.
        /// </summary>
        public static string menu_pause_transfers => "Pause transfers";

        public static string menu_quit => "Quit";

        public static string menu_resume_transfers => "Resume transfers";

        public static string new_album => "New album";

        public static string new_folder => "New folder";

        public static string next => "Next";

        public static string no => "No";

        public static string no_files_to_download => "There is no file to download.";

        /// <summary>
        /// off and on are the two values of a switch, such as SyncFolder.SyncOn or
        /// UserPreferences.SyncModeOn.
        /// </summary>
        public static string off => "Off";

        public static string ok => "OK";

        public static string on => "On";

        /// <summary>
        /// The on_boarding_ texts pair by their number: title_1 with text_1, and so on up to 3.
        /// </summary>
        public static string on_boarding_text_1 => "Lorvevo Transfer sends your photos and files to your Lorvevo online space.";

        public static string on_boarding_text_2 => "Choose the folders of your computer to back up, and new photos are sent automatically.";

        public static string on_boarding_text_3 => "Upload or download albums and folders whenever you want from the menu.";

        public static string on_boarding_title_1 => "Welcome";

        public static string on_boarding_title_2 => "Automatic backup";

        public static string on_boarding_title_3 => "Manual transfers";

        public static string pause => "Pause";

        public static string register_password_confirm => "Confirm the password";

        /// <summary>
        /// Worded for a password and its confirmation that differ.
        /// </summary>
        public static string register_password_mismatch => "The passwords do not match.";

        public static string register_read_conditions => "I accept the terms of use";

        public static string register_subscribe => "Send me the newsletter";

        public static string register_title => "Create your Lorvevo space";

        public static string remove => "Remove";

        public static string resume => "Resume";

        public static string save => "Save";

        public static string save_changes_confirm => "Save your changes?";

        /// <summary>
        /// Both sync_off_ texts are yes/no questions about dropping waiting transfers, one for
        /// removed folders, the other for backup switched off.
        /// </summary>
        public static string sync_off_remove_folders_message => "Remove the waiting transfers of the removed folders?";

        public static string sync_off_remove_transfers_message => "Automatic backup is off. Remove the waiting transfers?";

        /// <summary>
        /// transfer_album_album_prefix and transfer_folder_folder_prefix are bare kind words with
        /// no colon or space; a name has to follow.
        /// </summary>
        public static string transfer_album_album_prefix => "Album";

        public static string transfer_folder_close_files => "Hide files";

        /// <summary>
        /// transfer_folder_waiting, in_progress, in_pause and finished match, in meaning, the
        /// Waiting, InProgress, Paused and Finished values of TransferTaskStatus.
        /// </summary>
        public static string transfer_folder_finished => "Finished";

        public static string transfer_folder_folder_prefix => "Folder";

        public static string transfer_folder_in_pause => "Paused";

        public static string transfer_folder_in_progress => "In progress";

        public static string transfer_folder_view_files => "View files";

        public static string transfer_folder_waiting => "Waiting";

        public static string transfer_mode_auto_button => "Set up automatic backup";

        public static string transfer_mode_auto_text => "Back up folders of your computer automatically.";

        public static string transfer_mode_auto_title => "Automatic";

        public static string transfer_mode_manual_button => "Transfer manually";

        public static string transfer_mode_manual_text => "Choose yourself what to upload and download.";

        public static string transfer_mode_manual_title => "Manual";

        public static string transfer_mode_title => "How do you want to transfer?";

        public static string transfer_window_completed_error => "Finished with errors";

        public static string transfer_window_confirm_dont_ask => "Don't ask again";

        public static string transfer_window_confirm_remove_file => "Remove this file from the transfers?";

        /// <summary>
        /// Warns that the folder will no longer be backed up, unlike the other
        /// transfer_window_confirm_ texts, which only speak of transfers.
        /// </summary>
        public static string transfer_window_confirm_remove_folder => "Remove the transfers of this folder? The folder will no longer be backed up.";

        public static string transfer_window_confirm_remove_manual_transfers => "Remove these transfers?";

        public static string transfer_window_confirm_remove_section => "Remove all these files from the transfers?";

        public static string transfer_window_error_detail => "Error detail";

        public static string transfer_window_files_in_error => "Files in error";

        public static string transfer_window_files_in_progress => "Files to transfer";

        public static string transfer_window_no_transfers => "No transfer";

        public static string transfer_window_open_app => "Open Lorvevo Transfer";

        /// <summary>
        /// Wrapped in parentheses, so it reads as an addition after another title.
        /// </summary>
        public static string transfer_window_paused_transfers => "(paused)";

        public static string transfer_window_title => "Transfers";

        public static string yes => "Yes";
    }
}
