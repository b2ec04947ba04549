/*
 * Draws one transfer job as a 75-point-high row with direction icon, name, state, file counter,
 * percentage, progress bar, spinner, play/pause, warning and close controls. The constructor only
 * stores data and subscribes to PropertyChanged; the controls exist once LoadView runs, which ends
 * with UpdateState applying the current status. After that, each Percentage change redraws
 * counters and bar on the main thread, and SoftRefresh rebinds the row to a new group and
 * reapplies both state and progress. Play and pause write the status to the database and broadcast
 * a queue message, while view-files and close only raise events for the owner.
 */
using AppKit;
using Foundation;
using CoreGraphics;
using Lorvevo.Models.Database;
using Lorvevo.Desktop.Resources;
using Lorvevo.Mac.CustomViews;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;

namespace Lorvevo.Mac
{
    /// <summary>
    /// TaskRow
    /// </summary>
    public class TaskRow : NSCollectionViewItem
    {
        // TaskRow events
        public event EventHandler<TransferGroup> ExpandedFolder;
        public event EventHandler<TransferGroup> ClosedFolder;

        // TaskRow variables
        TransferGroup _transferGroup;
        /// <summary>
        /// Width of the collection view at creation; it sizes the root view and the separator line.
        /// </summary>
        NFloat _width;
        NSTextField _lblPercentage;
        NSTextField _lblState;
        NSTextField _lblFilesDone;
        NSProgressIndicator _analysingIndicator;
        ProgressBarView _progressView;
        ImageButton _btnPlay;
        ImageButton _btnPause;
        TextButton _btnViewFiles;
        ImageButton _btnClose;
        NSImageView _imgWarning;
        /// <summary>
        /// Chooses the link caption between the close-files and view-files texts in UpdateState.
        /// </summary>
        bool _expanded;
        bool _last;
        private UserPreferences _userPrefs;

        /// <summary>
        /// UnHookEvents
        /// </summary>
        public void UnHookEvents()
        {
            // Needs LoadView to have run first, because the four button fields are only created
            // there.
            _transferGroup.PropertyChanged -= TransferGroup_PropertyChanged;
            _btnPlay.Activated -= BtnPlay_Activated;
            _btnPause.Activated -= BtnPause_Activated;
            _btnViewFiles.Activated -= BtnViewFiles_Activated;
            _btnClose.Activated -= BtnClose_Activated;
        }

        /// <summary>
        /// SoftRefresh
        /// </summary>
        /// <param name="transferGroup"></param>
        /// <param name="expanded"></param>
        public void SoftRefresh(TransferGroup transferGroup, bool expanded)
        {
            // The previous group is detached before rebinding so that object can no longer trigger
            // SetupProgress on this row.
            if (_transferGroup != null)
                _transferGroup.PropertyChanged -= TransferGroup_PropertyChanged;

            _transferGroup = transferGroup;
            _transferGroup.PropertyChanged += TransferGroup_PropertyChanged;
            _expanded = expanded;
            // UpdateState runs before SetupProgress so the status text, colours and buttons match
            // the new group when the counters are redrawn.
            UpdateState();
            SetupProgress();
        }

        /// <summary>
        /// GetTaskId
        /// </summary>
        /// <returns></returns>
        public int GetTaskId()
        {
            // -1 stands for no bound group; the data source skips any id of zero or below.
            return _transferGroup?.TaskId ?? -1;
        }

        /// <summary>
        /// TaskRow
        /// </summary>
        /// <param name="tg"></param>
        /// <param name="expanded"></param>
        /// <param name="width"></param>
        /// <param name="userPrefs"></param>
        /// <param name="last"></param>
        public TaskRow(TransferGroup tg, bool expanded, NFloat width, UserPreferences userPrefs, bool last)
        {
            _userPrefs = userPrefs;
            _transferGroup = tg;
            _width = width;
            _expanded = expanded;
            _last = last;

            _transferGroup.PropertyChanged += TransferGroup_PropertyChanged;
        }

        /// <summary>
        /// TransferGroup_PropertyChanged
        /// </summary>
        private void TransferGroup_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Percentage triggers a redraw; a status change on its own reaches the row only
            // through UpdateState, via LoadView or SoftRefresh.
            if (e.PropertyName.Equals("Percentage"))
                SetupProgress();
        }

        /// <summary>
        /// SetupProgress
        /// </summary>
        private void SetupProgress()
        {
            // Every control update is marshalled onto the main thread, so this can be called from
            // whichever thread raises PropertyChanged.
            InvokeOnMainThread(() =>
            {
                _lblFilesDone.StringValue = $"{_transferGroup.CurrentFileTransferring} / {_transferGroup.TotalFiles.ToString()}";
                // The counter narrows from 93 to 77 points while analysing: starting at x 140, its
                // right edge then ends at 217, just before the spinner at x 218, instead of at 233
                // over it.
                _lblFilesDone.Frame = new CGRect(140, 10, _transferGroup.IsAnalysing ? 77 : 93, _lblFilesDone.FittingSize.Height);
                _lblPercentage.StringValue = _transferGroup.Percentage;
                _progressView.SetProgress(_transferGroup.Progress);

                if (_transferGroup.IsAnalysing)
                {
                    // Checking Hidden first means repeated progress events neither restart nor
                    // re-stop the animation; only a change in IsAnalysing toggles it.
                    if (_analysingIndicator.Hidden)
                    {
                        _analysingIndicator.Hidden = false;
                        _analysingIndicator.StartAnimation(this);
                    }
                }
                else
                {
                    if (!_analysingIndicator.Hidden)
                    {
                        _analysingIndicator.Hidden = true;
                        _analysingIndicator.StopAnimation(this);
                    }
                }
            });
        }

        /// <summary>
        /// LoadView
        /// </summary>
        public override void LoadView()
        {
            // The root view is layer-backed because UpdateState paints the row background through
            // View.Layer.
            View = new NSView(new CGRect(0, 0, _width, 75));
            View.WantsLayer = true;

            NSImageView iconImageView = new NSImageView();

            // The two icons use different frames: the upload one is 28 points tall from y 24 and
            // the download one 34 tall from y 20, both centred around y 37 to 38.
            if (_transferGroup.TransferType == (int)TransferType.Upload)
            {
                iconImageView.Image = NSImage.ImageNamed("upload");
                iconImageView.Frame = new CoreGraphics.CGRect(15, 24, 35, 28);
            }
            else
            {
                iconImageView.Image = NSImage.ImageNamed("download");
                iconImageView.Frame = new CoreGraphics.CGRect(15, 20, 35, 34);
            }
            
            View.AddSubview(iconImageView);

            string text = "";
            // Name order: an automatic task shows the folder prefix plus folder name, a
            // download-all task its label plus the stored space name, then any task name, and last
            // the generic manual-transfers label.
            if (_transferGroup.Auto)
                text = DesktopStrings.transfer_folder_folder_prefix + " " + _transferGroup.FolderName;
            else if (_transferGroup.TransferType == (int)TransferType.DownloadAll)
                text = DesktopStrings.download_all_task_name + " " + AppDelegate.AppSettings.Get<string>("space_name");
            else if (!String.IsNullOrEmpty(_transferGroup.TaskName))
                text = _transferGroup.TaskName;
            else text = DesktopStrings.manual_transfers;

            NSTextField lblName = new NSTextField();
            lblName.DrawsBackground = false;
            lblName.StringValue = text;
            lblName.Editable = false;
            lblName.Selectable = false;
            lblName.Bezeled = false;
            lblName.Font = NSFont.FromFontName("OpenSans-Bold", 11f);
            lblName.TextColor = NSColor.White;
            // Height is read from FittingSize after text and font are set, so the frame fits the
            // rendered text at this font.
            lblName.Frame = new CGRect(63, 50, 240, lblName.FittingSize.Height);
            View.AddSubview(lblName);


            _lblPercentage = new NSTextField();
            _lblPercentage.DrawsBackground = false;
            _lblPercentage.StringValue = _transferGroup.Percentage;
            _lblPercentage.Editable = false;
            _lblPercentage.Selectable = false;
            _lblPercentage.Alignment = NSTextAlignment.Right;
            _lblPercentage.Bezeled = false;
            _lblPercentage.Font = NSFont.FromFontName("OpenSans-Bold", 23f);
            _lblPercentage.TextColor = NSColor.White;
            _lblPercentage.Frame = new CGRect(260, 22, 70 , _lblPercentage.FittingSize.Height);
            View.AddSubview(_lblPercentage);

            _lblState = new NSTextField();
            _lblState.DrawsBackground = false;
            _lblState.Editable = false;
            _lblState.Selectable = false;
            _lblState.Bezeled = false;
            _lblState.Font = NSFont.FromFontName("OpenSans-Regular", 11f);
            _lblState.TextColor = NSColor.White;
            _lblState.Frame = new CGRect(63, 10, 240, _lblState.FittingSize.Height);
            View.AddSubview(_lblState);

            string subText = $"{_transferGroup.CurrentFileTransferring} / {_transferGroup.TotalFiles.ToString()}";
            _lblFilesDone = new NSTextField();
            _lblFilesDone.DrawsBackground = false;
            _lblFilesDone.StringValue = subText;
            _lblFilesDone.Editable = false;
            _lblFilesDone.Selectable = false;
            _lblFilesDone.Bezeled = false;
            _lblFilesDone.Alignment = NSTextAlignment.Right;
            _lblFilesDone.Font = NSFont.FromFontName("OpenSans-Regular", 11f);
            _lblFilesDone.TextColor = NSColor.White;
            // Same width rule as SetupProgress, so the first redraw leaves the frame unchanged
            // when IsAnalysing has not changed.
            _lblFilesDone.Frame = new CGRect(140, 10, _transferGroup.IsAnalysing ? 77 : 93, _lblFilesDone.FittingSize.Height);
            View.AddSubview(_lblFilesDone);

            _analysingIndicator = new NSProgressIndicator(new CGRect(218, 10, 14, 14));
            _analysingIndicator.Style = NSProgressIndicatorStyle.Spinning;

            _analysingIndicator.SetCustomColor(NSColor.White);
            // Initial visibility follows IsAnalysing so the Hidden checks in SetupProgress start
            // from the matching state.
            _analysingIndicator.Hidden = !_transferGroup.IsAnalysing;

            View.AddSubview(_analysingIndicator);

            if (_transferGroup.IsAnalysing)
                _analysingIndicator.StartAnimation(this);

            _btnClose = new ImageButton(new CoreGraphics.CGRect(320, 50, 20, 20), (int)CloseButtonSize.Dim12);
            _btnClose.SetImage("close_white");
            _btnClose.Activated += BtnClose_Activated;
            _btnClose.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            View.AddSubview(_btnClose);

            // Starts at 1x1; UpdateState gives it a caption and then right-aligns it using the
            // width left after Setup.
            _btnViewFiles = new TextButton(new CGRect(275, 5, 1, 1));
            _btnViewFiles.SetUnderline();
            _btnViewFiles.Activated += BtnViewFiles_Activated;
            _btnViewFiles.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            View.AddSubview(_btnViewFiles);

            // Play and pause share one frame; the status rules in UpdateState and the click
            // handlers keep at most one of them visible.
            _btnPlay = new ImageButton(new CGRect(245, 26, 20, 23), (int)PlayPauseButtonSize.Dim22x22 );
            _btnPlay.Enabled = true;
            _btnPlay.SetImage("play");
            _btnPlay.Activated += BtnPlay_Activated;
            _btnPlay.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            View.AddSubview(_btnPlay);

            _btnPause = new ImageButton(new CGRect(245, 26, 20, 23), (int)PlayPauseButtonSize.Dim22x22 );
            _btnPause.Enabled = true;
            _btnPause.SetImage("pause");
            _btnPause.Activated += BtnPause_Activated;
            _btnPause.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            View.AddSubview(_btnPause);

            // Sits over the play/pause spot and shows only for errored tasks, when both of those
            // buttons are hidden.
            _imgWarning = new NSImageView(new CGRect(247, 30, 16, 15));
            _imgWarning.Image = NSImage.ImageNamed("warning");
            View.AddSubview(_imgWarning);

            _progressView = new ProgressBarView(new CGRect(65, 32, 167, 11));
            View.AddSubview(_progressView);

            if (!_last)
            {
                // Add line separator if not the last item in the list
                var lineSeparator = new NSTextField();
                lineSeparator.DrawsBackground = true;
                lineSeparator.StringValue = string.Empty;
                lineSeparator.Editable = false;
                lineSeparator.Selectable = false;
                lineSeparator.Bezeled = false;
                lineSeparator.BackgroundColor = LorvevoColors.GrayLineColor;
                lineSeparator.Frame = new CGRect(0, 0, _width, 1);
                View.AddSubview(lineSeparator);
            }

            UpdateState(); // activate correct state
        }

        /// <summary>
        /// UpdateState
        /// </summary>
        private void UpdateState()
        {
            string stateText = "";
            bool progressIsBright = false;

            // Status is stored as an int and cast to the enum; any value not listed below, Waiting
            // included, falls to the waiting text.
            switch ((TransferTaskStatus)_transferGroup.Status)
            {
                case TransferTaskStatus.InProgress:
                    stateText = DesktopStrings.transfer_folder_in_progress;
                    progressIsBright = true;
                    break;
                case TransferTaskStatus.Paused:
                    stateText = DesktopStrings.transfer_folder_in_pause;
                    break;
                case TransferTaskStatus.Finished:
                    stateText = DesktopStrings.transfer_folder_finished;
                    progressIsBright = true;
                    break;
                case TransferTaskStatus.HasError:
                    stateText = DesktopStrings.transfer_window_completed_error;
                    break;
                default:
                    stateText = DesktopStrings.transfer_folder_waiting;
                    break;
            }

            _lblState.StringValue = stateText;
            _imgWarning.Hidden = !(_transferGroup.Status == (int)TransferTaskStatus.HasError);
            // Pause is offered while waiting or in progress and play only while paused; finished
            // and errored tasks show neither.
            _btnPause.Hidden = !(_transferGroup.Status == (int)TransferTaskStatus.Waiting || _transferGroup.Status == (int)TransferTaskStatus.InProgress);
            _btnPlay.Hidden = !(_transferGroup.Status == (int)TransferTaskStatus.Paused);
            // The global PAUSED setting dims every row, so an in-progress task with PAUSED set
            // gets the marine background just like a paused one.
            progressIsBright &= !AppDelegate.AppSettings.Get<bool>("PAUSED", false);
            View.Layer.BackgroundColor = progressIsBright ? LorvevoColors.LavenderColor.CGColor : LorvevoColors.MarineColor.CGColor;


            // The bar's second colour follows the same flag: dark text colour on lavender rows,
            // lavender on marine rows.
            _progressView.SetColors(NSColor.White, progressIsBright ? LorvevoColors.DarkTextColor : LorvevoColors.LavenderColor);
            _progressView.SetProgress(_transferGroup.Progress);

            _btnViewFiles.Setup(_expanded ? DesktopStrings.transfer_folder_close_files : DesktopStrings.transfer_folder_view_files,
            "FinalSix-Book",
            11f, LorvevoColors.Ivoire50Color);

            // x equals row width minus link width minus 10; on a 350-point row with a 90-point
            // link the link lands at x 250, so captions of any length stay right-aligned.
            _btnViewFiles.Frame = new CoreGraphics.CGRect(View.Frame.Width - _btnViewFiles.Frame.Width - 10, 5, _btnViewFiles.Frame.Width, _btnViewFiles.Frame.Height);
        }

        /// <summary>
        /// BtnPause_Activated
        /// </summary>
        private async void BtnPause_Activated(object sender, EventArgs e)
        {
            try
            {
                // The database write is awaited first, so the buttons flip only when it succeeds;
                // on any exception the row is left as it was and the error is logged.
                await AppDelegate.Database.SetTransferTaskState(_transferGroup.TaskId, TransferTaskStatus.Paused, _userPrefs?.UserEmail ?? "");

                _btnPlay.Hidden = false;
                _btnPause.Hidden = true;

                // Broadcast only after the stored status has changed, so receivers see the paused
                // state.
                WeakReferenceMessenger.Default.Send<TransfersQueueUpdatedMessage>(new TransfersQueueUpdatedMessage());

                AppDelegate.Analytics.LogEvent("TransfersPausedFolder");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException($"{nameof(TaskRow)}.OnPause", ex);
            }
        }

        /// <summary>
        /// BtnPlay_Activated
        /// </summary>
        private async void BtnPlay_Activated(object sender, EventArgs e)
        {
            try
            {
                // Resuming stores Waiting rather than InProgress, which UpdateState still treats
                // as a pause-button state.
                await AppDelegate.Database.SetTransferTaskState(_transferGroup.TaskId, TransferTaskStatus.Waiting, _userPrefs?.UserEmail ?? "");

                _btnPlay.Hidden = true;
                _btnPause.Hidden = false;

                WeakReferenceMessenger.Default.Send<TransfersQueueUpdatedMessage>(new TransfersQueueUpdatedMessage());

                AppDelegate.Analytics.LogEvent("TransfersResumedFolder");
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException($"{nameof(TaskRow)}.{nameof(BtnPlay_Activated)}", ex);
            }
        }

        /// <summary>
        /// BtnViewFiles_Activated
        /// </summary>
        private void BtnViewFiles_Activated(object sender, EventArgs e)
        {
            // The same event fires for both captions; this row never flips _expanded itself, which
            // changes only through the constructor or SoftRefresh.
            ExpandedFolder?.Invoke(this, _transferGroup);
        }

        /// <summary>
        /// BtnClose_Activated
        /// </summary>
        private void BtnClose_Activated(object sender, EventArgs e)
        {
            // Closing removes nothing here; the owner receives the group and decides what to do
            // with it.
            ClosedFolder?.Invoke(this, _transferGroup);
        }
    }
}
