/*
 * Builds one row of the transfer list for a single FileToTransfer and keeps its size/progress text
 * current. The constructor subscribes to the model's PropertyChanged, and LoadView then lays out
 * the thumbnail, labels and action buttons. Which buttons appear depends on the transfer status
 * and on ExpandedError. Button clicks are forwarded through the Reloaded, Closed and
 * ErrorInfoTapped events, or handled here for revealing the file. UnHookEvents must be called when
 * the row is discarded so that the model and buttons drop their references to it.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Desktop.Resources;
using Lorvevo.Models.Database;
using QuickLookThumbnailing;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Lorvevo.Mac
{
    public class TransferRow : NSCollectionViewItem
    {
        #region Private variables
        /// <summary>
        /// The transfer shown by this row; it is fixed for the row's lifetime, and the row listens
        /// to its PropertyChanged until UnHookEvents.
        /// </summary>
        private FileToTransfer _ftt;
        /// <summary>
        /// Row width passed in by the owner; every horizontal position in LoadView is measured from
        /// it or from View.Frame.Width, which equals it.
        /// </summary>
        private NFloat _width;

        private NSTextField _lblFileName;
        private NSTextField _lblError;
        private NSTextField _lblSizeProgress;

        private NSImageView _imgThumb;
        private NSImageView _imgVideo;
        private NSImageView _imgCheck;

        private Mac.CustomViews.ImageButton _btnErrorInfo;
        private Mac.CustomViews.ImageButton _btnFolder;
        private Mac.CustomViews.ImageButton _btnClose;
        private Mac.CustomViews.ImageButton _btnReload;

        /// <summary>
        /// Only used if set before LoadView runs; setting it later does not replace the thumbnail
        /// already shown.
        /// </summary>
        private NSImage _cachedImage;
        #endregion

        #region Event Handlers
        public event EventHandler<FileToTransfer> Reloaded;
        public event EventHandler<FileToTransfer> Closed;
        public event EventHandler<FileToTransfer> ErrorInfoTapped;

        /// <summary>
        /// Mandatory to remove on destroy, otherwise NSCollection does not release the cell memory
        /// </summary>
        public void UnHookEvents()
        {
            // Every field is null-checked because LoadView creates only some of the buttons,
            // depending on status, and may not have run at all.
            if (_ftt != null)
                _ftt.PropertyChanged -= Ftt_PropertyChanged;

            if (_btnClose != null)
                _btnClose.Activated -= BtnClose_Activated;

            if (_btnReload != null)
                _btnReload.Activated -= BtnReload_Activated;

            if (_btnFolder != null)
                _btnFolder.Activated -= BtnFolder_Activated;

            if (_btnErrorInfo != null)
                _btnErrorInfo.Activated -= BtnErrorInfo_Activated;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Only stores state and subscribes; no views exist until LoadView, so the row must be
        /// loaded before the model reports progress.
        /// </summary>
        public TransferRow(FileToTransfer ftt, NFloat width)
        {
            _ftt = ftt;
            _width = width;

            _ftt.PropertyChanged += Ftt_PropertyChanged;
        }
        #endregion

        #region Public methods
        public FileToTransfer FileToTransfer { get { return _ftt; } }

        /// <summary>
        /// Null until LoadView has run, and still empty while the asynchronous thumbnail load is
        /// pending.
        /// </summary>
        public NSImage Thumbnail { get { return _imgThumb?.Image; } }

        public void SetImageFromCache(NSImage img)
        {
            _cachedImage = img;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Reacts only to SizeAndProgress; a status change does not rebuild the row, so buttons and
        /// the error layout stay as they were at load time.
        /// </summary>
        private void Ftt_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("SizeAndProgress"))
            {
                // Work is marshalled to the main thread because AppKit views are updated here,
                // whichever thread raised the event.
                InvokeOnMainThread(() =>
                {
                    _lblSizeProgress.StringValue = _ftt.SizeAndProgress;
                    // Recomputes the file-name width so it ends where the right-aligned progress
                    // text begins: with a 400 wide view and 80 wide progress text the name gets
                    // 400 - 80 - 120 = 200.
                    _lblFileName.Frame = new CGRect(_lblFileName.Frame.X, _lblFileName.Frame.Y, View.Frame.Width - _lblSizeProgress.FittingSize.Width - 120, 25);
                });
            }
        }
        #endregion

        #region NSViewController
        /// <summary>
        /// The controls above the thumbnail code are built synchronously. The error label, info
        /// button and expanded panel are added only after any thumbnail await completes, so they
        /// can appear slightly later than the rest.
        /// </summary>
        public async override void LoadView()
        {
            int height = 56; // View height (transfer row)
            int yPos = 0;

            if (_ftt.ExpandedError)
            {
                // AppKit's default origin is bottom-left, so raising yPos by 103 lifts the normal
                // row content above the 93-high error panel; the view becomes 56 + 103 = 159 tall.
                yPos = 103;
                height += yPos; // View height (transfer row)
            }

            View = new NSView(new CGRect(0, 0, _width, height));

            // Thumbnail
            _imgThumb = new NSImageView(new CGRect(10, yPos + 10, 36, 36));
            _imgThumb.ImageScaling = NSImageScale.AxesIndependently;
            View.AddSubview(_imgThumb);

            // Label sizeAndProgress
            _lblSizeProgress = new NSTextField();
            _lblSizeProgress.DrawsBackground = false;
            _lblSizeProgress.Editable = false;
            _lblSizeProgress.Selectable = false;
            _lblSizeProgress.Bezeled = false;
            _lblSizeProgress.Font = NSFont.FromFontName("OpenSans-Regular", 11f);
            _lblSizeProgress.TextColor = LorvevoColors.DarkTextColor;
            _lblSizeProgress.StringValue = _ftt.SizeAndProgress;
            _lblSizeProgress.Alignment = NSTextAlignment.Right;
            // In error status both labels move up 22 instead of 12, leaving room for the error
            // line placed at yPos + 3.
            _lblSizeProgress.Frame = new CGRect(55, yPos + (_ftt.Status == (int)Constants.TransferFileStatus.Error ? 22 : 12), View.Frame.Width - 120, 25);
            View.AddSubview(_lblSizeProgress);

            // Label filename
            _lblFileName = new NSTextField();
            _lblFileName.DrawsBackground = false;
            _lblFileName.Editable = false;
            _lblFileName.Selectable = false;
            _lblFileName.Bezeled = false;
            _lblFileName.Font = NSFont.FromFontName("OpenSans-Regular", 11f);
            _lblFileName.TextColor = LorvevoColors.DarkTextColor;
            _lblFileName.StringValue = _ftt.FileName.Replace("file://", "");
            View.RemoveAllToolTips();
            _lblFileName.ToolTip = _lblFileName.StringValue;
            _lblFileName.LineBreakMode = NSLineBreakMode.TruncatingTail;
            // Must come after the progress label is configured, because its width subtracts that
            // label's fitting width.
            _lblFileName.Frame = new CGRect(55, yPos + (_ftt.Status == (int)Constants.TransferFileStatus.Error ? 22 : 12), View.Frame.Width - _lblSizeProgress.FittingSize.Width - 120, 25);
            View.AddSubview(_lblFileName);

            // Video image
            if (Utils.IsFileVideo(_ftt.FullPath))
            {
                // Centred on the thumbnail: the thumbnail spans x 10 to 46 (centre 28), and a
                // 19-wide badge at 18.5 also centres on 28.
                _imgVideo = new NSImageView(new CGRect(18.5, yPos + 18.5, 19, 19))
                {
                    Image = NSImage.ImageNamed("video")
                };

                View.AddSubview(_imgVideo);
            }

            // Close button
            if (_ftt.Status == (int)Constants.TransferFileStatus.Transferred)
            {
                // A finished transfer shows a check mark instead of a close button, so _btnClose
                // stays null for it.
                _imgCheck = new NSImageView(new CGRect(View.Frame.Width - 35, yPos + 17.5, 22, 22))
                {
                    Image = NSImage.ImageNamed("transfer_finished")
                };

                View.AddSubview(_imgCheck);
            }
            else
            {
                _btnClose = new Mac.CustomViews.ImageButton(new CGRect(View.Frame.Width - 35, yPos + 18, 22, 22), Mac.CustomViews.ImageButton.TagImageBtn.TransferClose);
                _btnClose.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
                _btnClose.SetImage("close");
                _btnClose.Activated += BtnClose_Activated;
                View.AddSubview(_btnClose);
            }

            // The slot 60 from the right edge holds either retry (error status) or
            // reveal-in-folder (any other status), never both.
            if (_ftt.Status == (int)Constants.TransferFileStatus.Error)
            {
                _btnReload = new Mac.CustomViews.ImageButton(new CGRect(View.Frame.Width - 60, yPos + 17, 22, 22), Mac.CustomViews.ImageButton.TagImageBtn.TransferClose);
                _btnReload.SetImage("reload_dark");
                _btnReload.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
                _btnReload.Activated += BtnReload_Activated;
                View.AddSubview(_btnReload);
            }
            else
            {
                _btnFolder = new Mac.CustomViews.ImageButton(new CGRect(View.Frame.Width - 60, yPos + 17, 22, 22), Mac.CustomViews.ImageButton.TagImageBtn.TransferFolder);
                _btnFolder.SetImage("folder");
                _btnFolder.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
                _btnFolder.Activated += BtnFolder_Activated;
                View.AddSubview(_btnFolder);
            }

            NSTextField lblLine = new NSTextField();
            lblLine.DrawsBackground = true;
            lblLine.StringValue = string.Empty;
            lblLine.Editable = false;
            lblLine.Selectable = false;
            lblLine.Bezeled = false;
            lblLine.BackgroundColor = LorvevoColors.GrayLineColor;
            // One-point separator along the bottom edge across the full width.
            lblLine.Frame = new CGRect(0, 0, _width, 1);
            View.AddSubview(lblLine);

            // Thumbnail
            string extension = Path.GetExtension(_ftt.FullPath).ToLower();

            // Thumbnail order: cached image first, then a fixed icon for formats chosen by
            // extension, then the remote thumbnail URL, then a QuickLook thumbnail of the local
            // file.
            if (_cachedImage != null)
            {
                _imgThumb.Image = _cachedImage;
            }
            else
            {
                if (extension.Equals(".pdf"))
                    _imgThumb.Image = NSImage.ImageNamed("pdf");
                else if (extension.Equals(".ai"))
                    _imgThumb.Image = NSImage.ImageNamed("ai");
                else if (extension.Equals(".psd"))
                    _imgThumb.Image = NSImage.ImageNamed("psd");
                else if (extension.Equals(".eps"))
                    _imgThumb.Image = NSImage.ImageNamed("eps");
                else if (Utils.RawExtensions.Contains(extension))
                    _imgThumb.Image = NSImage.ImageNamed("raw");
                else
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(_ftt.DownloadThumbUrl))
                        {
                            NSImage img = null;
                            // Loading from the URL is run off the main thread; the image is
                            // assigned after the await.
                            await Task.Run(() => img = new NSImage(NSUrl.FromString(_ftt.DownloadThumbUrl)));
                            _imgThumb.Image = img;
                        }
                        else
                        {
                            // Asks QuickLook for a 128x128 thumbnail at scale 1 of the local file.
                            var request = new QLThumbnailGenerationRequest(NSUrl.FromFilename(_ftt.FullPath),
                                                                           new CGSize(128, 128),
                                                                           1,
                                                                           QLThumbnailGenerationRequestRepresentationTypes.Thumbnail);

                            QLThumbnailGeneratorResult thumbnail = await QLThumbnailGenerator.SharedGenerator.GenerateRepresentationsAsync(request);
                            // If QuickLook returns no image, the view is left empty rather than
                            // given the default icon.
                            if (thumbnail?.Arg1?.NSImage != null)
                                _imgThumb.Image = thumbnail.Arg1.NSImage;
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure in either load path falls back to the generic thumbnail.
                        _imgThumb.Image = NSImage.ImageNamed("default_thumb");
                    }
                }
            }

            // Error message and icon button
            if (_ftt.Status == (int)Constants.TransferFileStatus.Error)
            {
                // Error message
                string error = _ftt.ErrorMessage;
                // Messages with a bracketed part are split at the first '['.
                int indexOpenParenthesis = error.IndexOf('[');

                // A '[' at index 0 or a message of 36 characters or fewer is shown unchanged.
                if (indexOpenParenthesis > 0 && error.Length > 36)
                {
                    // For a 50-character message with '[' at index 40, Substring(0, 39) takes the
                    // text before the character preceding '['. That text goes to
                    // Utils.TruncateText with 27, then " " and the 10 characters from '[' to the
                    // end are appended, so the bracketed part is always kept whole.
                    error = Lorvevo.Utils.TruncateText(_ftt.ErrorMessage.Substring(0, indexOpenParenthesis - 1), 27);
                    error += " " + _ftt.ErrorMessage.Substring(indexOpenParenthesis, _ftt.ErrorMessage.Length - indexOpenParenthesis);
                }

                _lblError = new NSTextField();
                _lblError.DrawsBackground = false;
                _lblError.Editable = false;
                _lblError.Selectable = false;
                _lblError.Bezeled = false;
                _lblError.Font = NSFont.FromFontName("OpenSans-Regular", 11f);
                _lblError.TextColor = LorvevoColors.ErrorColor;
                _lblError.StringValue = error;
                // Sized to its text so the info button can sit immediately after it.
                _lblError.Frame = new CGRect(55, yPos + 3, _lblError.FittingSize.Width, 25);
                View.AddSubview(_lblError);

                // Icon button
                _btnErrorInfo = new Mac.CustomViews.ImageButton(new CGRect(_lblError.Frame.X + _lblError.FittingSize.Width, yPos + 7, 22, 22), Mac.CustomViews.ImageButton.TagImageBtn.TransferErrorInfo);
                _btnErrorInfo.SetImage("error_info");
                _btnErrorInfo.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
                _btnErrorInfo.Activated += BtnErrorInfo_Activated;
                View.AddSubview(_btnErrorInfo);
            }

            if (_ftt.ExpandedError)
            {
                // The panel spans y 10 to 103, filling the space freed by raising yPos to 103.
                NSView viewError = new NSView(new CGRect(10, 10, View.Frame.Width - 20, 93));
                viewError.WantsLayer = true;
                viewError.Layer.BackgroundColor = LorvevoColors.ErrorColor.CGColor;
                View.AddSubview(viewError);

                NSTextField lblError = new NSTextField();
                lblError.DrawsBackground = false;
                lblError.Editable = false;
                lblError.Selectable = false;
                lblError.Bezeled = false;
                lblError.Font = NSFont.FromFontName("OpenSans-Regular", 11f);
                lblError.TextColor = NSColor.White;
                lblError.StringValue = _ftt.ErrorMessage;
                lblError.Alignment = NSTextAlignment.Center;
                // The full, untruncated message sits in the upper part of the panel, above the
                // word-wrapped detail text below it.
                lblError.Frame = new CGRect(10, 60, viewError.Frame.Width - 20, 25);
                viewError.AddSubview(lblError);

                NSTextField lblErrorDetail = new NSTextField();
                lblErrorDetail.DrawsBackground = false;
                lblErrorDetail.Editable = false;
                lblErrorDetail.Selectable = false;
                lblErrorDetail.Bezeled = false;
                lblErrorDetail.Font = NSFont.FromFontName("OpenSans-Regular", 11f);
                lblErrorDetail.TextColor = NSColor.White;
                lblErrorDetail.StringValue = DesktopStrings.transfer_window_error_detail;
                lblErrorDetail.Alignment = NSTextAlignment.Center;
                lblErrorDetail.LineBreakMode = NSLineBreakMode.ByWordWrapping;
                lblErrorDetail.Frame = new CGRect(20, 2, viewError.Frame.Width - 40, 60);
                viewError.AddSubview(lblErrorDetail);
            }
        }

        private void BtnErrorInfo_Activated(object sender, EventArgs e)
        {
            // Raised with the row as sender so the listener can find the row and its transfer.
            ErrorInfoTapped?.Invoke(this, _ftt);
        }

        private void BtnClose_Activated(object sender, EventArgs e)
        {
            // Unlike the other events, the sender here is the close button rather than the row.
            Closed?.Invoke(sender, _ftt);
        }

        private void BtnFolder_Activated(object sender, EventArgs e)
        {
            FileInfo fileInfo = new FileInfo(_ftt.FullPath);

            // An existing file is revealed and selected in Finder.
            if (fileInfo.Exists)
            {
                NSWorkspace.SharedWorkspace.SelectFile(_ftt.FullPath, _ftt.FullPath);
                return;
            }

            DirectoryInfo folder = fileInfo.Directory;
            // When the file is gone, climbs to the nearest existing ancestor folder; the loop
            // stops at the root, whose Parent is null.
            while (!folder.Exists && folder.Parent != null)
                folder = folder.Parent;

            // If not even the root exists, the click does nothing.
            if (folder.Exists)
                NSWorkspace.SharedWorkspace.SelectFile(folder.FullName, folder.FullName);
        }

        private void BtnReload_Activated(object sender, EventArgs e)
        {
            // The row does not retry by itself; the listener receives the transfer and decides.
            Reloaded?.Invoke(this, _ftt);
        }
        #endregion
    }
}
