/*
 * Backs the tray icon's context menu. The commands open the settings window in its default, manual
 * upload or download mode, open the user's space in the shell, toggle the persisted PAUSED flag
 * and exit the app. Another command shows a transfers pop-up anchored to the working-area corner
 * next to the taskbar, sized using the monitor's DPI as read through GDI. Open windows are kept in
 * fields; their Closing handlers unhook and clear those fields, so the next command builds a fresh
 * window. Messenger registrations keep TransfersPaused in line with settings and open the
 * transfers pop-up when transfers are added automatically.
 */
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Lorvevo.Windows.ViewModels
{
    public class NotifyIconViewModel : BindableBase
    {
        #region Attributes
        /// <summary>
        /// Null whenever the corresponding window is not open.
        /// </summary>
        TransfersWindow _transfersWindow;
        SettingsWindow _settingsWindow;
        private bool _transfersPaused;
        #endregion Attributes

        [DllImport("Shell32", EntryPoint = "Shell_NotifyIconGetRect", SetLastError = true)]
        private static extern int Shell_NotifyIconGetRect([In] ref NOTIFYICONIDENTIFIER identifier, out RECT iconLocation);

        /// <summary>
        /// Each DPI or resolution query creates a device context for the named monitor, reads one
        /// capability and deletes the context again.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("gdi32.dll", EntryPoint = "CreateDC")]
        private static extern IntPtr CreateDC(string devicename, string driver, string output, IntPtr initData);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        private static extern bool DeleteDC(IntPtr hdc);

        #region Properties
        /// <summary>
        /// Mirrors the persisted "PAUSED" setting and is bound by the context menu to choose
        /// between the pause and resume entries.
        /// </summary>
        public bool TransfersPaused
        {
            get { return this._transfersPaused; }
            set { SetProperty(ref _transfersPaused, value); }
        }
        #endregion Properties


        /// <summary>
        /// Index values passed to GetDeviceCaps, as defined by the Win32 GDI headers.
        /// </summary>
        public enum DeviceCap
        {
            LOGPIXELSX = 88,
            LOGPIXELSY = 90,
            DESKTOPVERTRES = 117,
            DESKTOPHORZRES = 118
        }

        /// <summary>
        /// Assigned after Init. The message handlers read it only when they run, and they use a
        /// null-conditional access.
        /// </summary>
        public static NotifyIconViewModel Instance { get; private set; }


        public NotifyIconViewModel()
        {
            this.Init();
            Instance = this;
        }

        void Init()
        {
            TransfersPaused = App.AppSettings.Get("PAUSED", false);
            // Listen to messages
            WeakReferenceMessenger.Default.Register<UpdateContextMenuMessage>(
                this,
                (r, m) => {
                    // Re-reads the setting rather than trusting a value carried by the message, so
                    // the stored PAUSED flag is the single source of truth.
                    this.TransfersPaused = App.AppSettings.Get("PAUSED", false);
                });

            WeakReferenceMessenger.Default.Register<TransfersAddedAutoMessage>(
              this,
              (r, m) => {
                  // The message may arrive off the UI thread. Dispatcher.Invoke runs the command
                  // synchronously on the UI thread, where windows can be created.
                  Application.Current.Dispatcher.Invoke(new Action(() =>
                  {
                      NotifyIconViewModel.Instance?.ShowTransfersCommand.Execute(null);
                  }));
              });
        }


        #region Commands




        /// <summary>
        /// Shows a settings window when the command is executed.
        /// </summary>
        public ICommand ShowSettingsCommand
        {
            // Every read of the property builds a new command object; the window state that
            // matters lives in the fields, not in the command.
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () =>
                    {
                        try
                        {

                            // The tab is chosen only when the window is first opened. If it is
                            // already open, it is just brought to the front and its current mode
                            // is kept.
                            if (this._settingsWindow == null)
                            {
                                this._settingsWindow = SettingsWindow.Instance;
                                // The Closing hook is what resets _settingsWindow, so without it a
                                // closed window would be reused.
                                this._settingsWindow.Closing += this.SettingsWindow_Closing;
                                this._settingsWindow.OpenSettings(SettingsWindow.SettingsTab.None);
                                this._settingsWindow.Show();
                            }

                            this._settingsWindow.Activate();
                        }
                        catch (Exception e)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.ShowSettingsCommand", e);
                        }
                    }
                };
            }
        }


        /// <summary>
        /// Shows a settings window when the command is executed.
        /// </summary>
        public ICommand UploadCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () =>
                    {
                        try
                        {

                            if (this._settingsWindow == null)
                            {
                                this._settingsWindow = SettingsWindow.Instance;
                                this._settingsWindow.Closing += this.SettingsWindow_Closing;
                                // Same pattern as the settings command, but it opens the window in
                                // manual mode with a null argument.
                                this._settingsWindow.OpenManualMode(null);
                                this._settingsWindow.Show();
                            }

                            this._settingsWindow.Activate();
                        }
                        catch (Exception e)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.ShowSettingsCommand", e);
                        }
                    }
                };
            }
        }



        /// <summary>
        /// Shows a settings window when the command is executed.
        /// </summary>
        public ICommand DownloadCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () =>
                    {
                        try
                        {

                            if (this._settingsWindow == null)
                            {
                                this._settingsWindow = SettingsWindow.Instance;
                                this._settingsWindow.Closing += this.SettingsWindow_Closing;
                                // Same pattern again, this time opening download mode.
                                this._settingsWindow.OpenDownloadMode(null);
                                this._settingsWindow.Show();
                            }

                            this._settingsWindow.Activate();
                        }
                        catch (Exception e)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.ShowSettingsCommand", e);
                        }
                    }
                };
            }
        }


        public ICommand MySpaceCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () =>
                    {
                        try
                        {
                            string sessionId = App.AppSettings.Get("session_id", "");
                            // Unlike the main tab view model, the space name is read from settings
                            // here rather than from a bound property.
                            string spaceName = App.AppSettings.Get("space_name", "");
                            App.OpenInShell(App.RestClient.GetBaseURL("private") + "users/" + spaceName + "/folders?sessionid=" + sessionId);

                        }
                        catch (Exception e)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.MySpaceCommand", e);
                        }
                    }
                };
            }
        }
        
             
        /// <summary>
        /// Unhooks first, then clears both this field and the shared SettingsWindow instance, so
        /// the next command obtains a new window.
        /// </summary>
        private void SettingsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                this._settingsWindow.Closing -= this.SettingsWindow_Closing;
                this._settingsWindow = null;
                SettingsWindow.ClearInstance();
            } 
            catch (Exception exception)
            {
                App.Analytics.LogException("NotifyIconViewModel.SettingsWindow_Closing", exception);
            }
        }

        /// <summary>
        /// Returns 96 divided by the monitor's horizontal DPI. Example: 96 DPI gives 1 and 144 DPI
        /// gives about 0.667. Callers divide by this value to go from 96-DPI units to device
        /// pixels.
        /// </summary>
        float GetScalingFactorX(System.Windows.Forms.Screen hostingScreen)
        {
            IntPtr hdc = CreateDC(hostingScreen.DeviceName, "", "", IntPtr.Zero);
            var dpiX = GetDeviceCaps(hdc, (int)DeviceCap.LOGPIXELSX);
            DeleteDC(hdc);
            return 96f / dpiX;
        }
        /// <summary>
        /// Same as the X version, using the vertical DPI.
        /// </summary>
        float GetScalingFactorY(System.Windows.Forms.Screen hostingScreen)
        {
            IntPtr hdc = CreateDC(hostingScreen.DeviceName, "", "", IntPtr.Zero);
            var dpiY = GetDeviceCaps(hdc, (int)DeviceCap.LOGPIXELSY);
            DeleteDC(hdc);
            return 96f / dpiY;
        }


        /// <summary>
        /// Shows a transfer window when the command is executed.
        /// </summary>
        public ICommand ShowTransfersCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () =>
                    {
                        try
                        {
                            // Defaults to the first screen when there is no visible settings
                            // window to follow.
                            var hostingScreen = System.Windows.Forms.Screen.AllScreens[0];

                            var settingsWindow = SettingsWindow.Instance;
                            // A positive ActualHeight is taken to mean the settings window has
                            // been laid out, so the pop-up follows that window's monitor.
                            // Otherwise the instance just obtained is cleared again.
                            if (settingsWindow.ActualHeight > 0)
                            {
                                var hwnd = new WindowInteropHelper(settingsWindow).Handle;

                                hostingScreen = System.Windows.Forms.Screen.FromHandle(hwnd);
                            }
                            else
                            {
                                SettingsWindow.ClearInstance();
                            }

                            NotifyIconViewModel.TaskBarLocation taskBarLocation = this.GetTaskBarLocation(hostingScreen);
                            double scaleX = GetScalingFactorX(hostingScreen);
                            double scaleY = GetScalingFactorY(hostingScreen);
                            // Position and size are computed only when the window is created. A
                            // window that is already open is simply activated.
                            if (this._transfersWindow == null)
                            {
                                this._transfersWindow = new TransfersWindow();
                                this._transfersWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                                this._transfersWindow.WindowState = WindowState.Normal;
                                this._transfersWindow.Deactivated += this.TransfersWindow_Deactivated;
                                this._transfersWindow.Closing += this.TransfersWindow_Closing;

                                double window_X = 0;
                                double window_Y = 0;
                                // Example: at 144 DPI scaleY is about 0.667, so the 470-unit
                                // height becomes about 705 pixels.
                                double desiredHeight = 470 / scaleY;

                                double desiredWidth = this._transfersWindow.Width / scaleX;
                                bool isTop = false;
                                // The pop-up is placed in the working-area corner beside the
                                // taskbar: bottom-right for a bottom or right taskbar, top-right
                                // for a top taskbar, and bottom-left for a left one.
                                if (taskBarLocation == NotifyIconViewModel.TaskBarLocation.BOTTOM)
                                {
                                    window_X = (hostingScreen.WorkingArea.Right - desiredWidth);
                                    window_Y = (hostingScreen.WorkingArea.Bottom - desiredHeight);
                                }
                                else if (taskBarLocation == NotifyIconViewModel.TaskBarLocation.TOP)
                                {
                                    window_X = (hostingScreen.WorkingArea.Right - desiredWidth);
                                    window_Y = hostingScreen.WorkingArea.Top;
                                    isTop = true;
                                }
                                else if (taskBarLocation == NotifyIconViewModel.TaskBarLocation.LEFT)
                                {
                                    window_X = hostingScreen.WorkingArea.Left;
                                    window_Y = (hostingScreen.WorkingArea.Bottom - desiredHeight);
                                }
                                else if (taskBarLocation == NotifyIconViewModel.TaskBarLocation.RIGHT)
                                {
                                    window_X = (hostingScreen.WorkingArea.Right - desiredWidth);
                                    window_Y = (hostingScreen.WorkingArea.Bottom - desiredHeight);
                                }

                                // isTop is true only for a top taskbar, where the window hangs
                                // down from the working area's top edge.
                                this._transfersWindow.SetDesiredPosition(window_X, window_Y,desiredHeight, desiredWidth, isTop);
                                    this._transfersWindow.Show();
                            }
                            this._transfersWindow.Activate();
                        }
                        catch (Exception e)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.ShowTransfersCommand", e);
                        }
                    }
                };
            }
        }

        /// <summary>
        /// If the working area spans the full screen width, the taskbar is at the top or bottom; it
        /// is at the top when the working area starts below the screen's top. Otherwise it is at
        /// the left when the working area starts right of the screen's left edge, and at the right
        /// in any other case. Example: bounds 1920x1080 with a working area of 0,40,1920,1040 gives
        /// TOP. A working area equal to the bounds gives BOTTOM.
        /// </summary>
        TaskBarLocation GetTaskBarLocation(System.Windows.Forms.Screen screen)
        {
            NotifyIconViewModel.TaskBarLocation taskBarLocation = TaskBarLocation.BOTTOM;
            if (screen.WorkingArea.Width == screen.Bounds.Width)
            {
                if (screen.WorkingArea.Top > screen.Bounds.Top)
                {
                    taskBarLocation = TaskBarLocation.TOP;
                }
            }
            else if (screen.WorkingArea.Left > screen.Bounds.Left)
            {
                taskBarLocation = TaskBarLocation.LEFT;
            }
            else
            {
                taskBarLocation = TaskBarLocation.RIGHT;
            }
            return taskBarLocation;
        }

        /// <summary>
        /// Reads the pixel resolution of the monitor hosting the transfers window, so that window
        /// must exist when this is called.
        /// </summary>
        Size GetHostingScreenSize()
        {

            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(Window.GetWindow(this._transfersWindow));
            var hostingScreen = System.Windows.Forms.Screen.FromHandle(windowInteropHelper.Handle);
            IntPtr dC = CreateDC(hostingScreen.DeviceName, "", "", IntPtr.Zero);
            int height = GetDeviceCaps(dC, (int)DeviceCap.DESKTOPVERTRES);
            int width = GetDeviceCaps(dC, (int)DeviceCap.DESKTOPHORZRES);
            DeleteDC(dC);
            return new Size(width, height);
        }

        /// <summary>
        /// Unhooks both handlers and clears the field, so the next show command builds a new window
        /// and recomputes its position.
        /// </summary>
        private void TransfersWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                this._transfersWindow.Deactivated -= this.TransfersWindow_Deactivated;
                this._transfersWindow.Closing -= this.TransfersWindow_Closing;
                this._transfersWindow = null;
                
            } 
            catch (Exception exception)
            {
                App.Analytics.LogException("NotifyIconViewModel.TransfersWindow_Closing", exception);
            }
        }

        /// <summary>
        /// Closing on deactivation makes the window behave like a transient pop-up. It stays open
        /// while its view model reports ShowingPopup, so using that inner popup does not dismiss
        /// it. Close raises Closing, which then clears the field.
        /// </summary>
        private void TransfersWindow_Deactivated(object sender, EventArgs e)
        {
            if (!((TransfersViewModel)this._transfersWindow.DataContext).ShowingPopup)
            {
                this._transfersWindow.Close();
            }
        }

        /// <summary>
        /// Exits the application when the command is executed.
        /// </summary>
        public ICommand ExitApplicationCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () =>
                    {
                        try
                        {
                            // The windows are closed first so their Closing handlers run before
                            // the application shuts down.
                            this._settingsWindow?.Close();
                            this._transfersWindow?.Close();
                            Application.Current.Shutdown();
                        }
                        catch (Exception e)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.ExitApplicationCommand", e);
                        }
                    }
                };
            }
        }




        /// <summary>
        /// Resume all transfers when the command is executed.
        /// </summary>
        public ICommand StartCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = async () =>
                    {
                        try
                        {
                            // The setting is stored before anything is notified, because message
                            // handlers re-read PAUSED from settings.
                            App.AppSettings.Set("PAUSED", false);
                            this.TransfersPaused = false; // note : this.TransfersPaused is normally set via a Message ("UpdateContextMenuMessage"). However its value must be set correctly BEFORE sending the Message to refresh properly the PauseButton's visibility in the NotifyIcon contextual menu.
                            App.TransfersPausedChanged();
                        }
                        catch (Exception e)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.StartCommand", e);
                        }
                    }
                };
            }
        }


        /// <summary>
        /// Pauses all transfers when the command is executed.
        /// </summary>
        public ICommand PauseCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = async () =>
                    {
                        try
                        {
                            // Same order as in StartCommand, with the flag set to true.
                            App.AppSettings.Set("PAUSED", true);
                            this.TransfersPaused = true; // note : this.TransfersPaused is normally set via a Message ("UpdateContextMenuMessage"). However its value must be set correctly BEFORE sending the Message to refresh properly the PauseButton's visibility in the NotifyIcon contextual menu.
                            App.TransfersPausedChanged();
                        }
                        catch (Exception e)
                        {
                            App.Analytics.LogException("NotifyIconViewModel.PauseCommand", e);
                        }

                    }
                };
            }
        }

        #endregion Commands

        #region Structs
        /// <summary>
        /// Mirrors the Win32 NOTIFYICONIDENTIFIER layout. The field order must match for
        /// marshaling, and cbSize is meant to carry the structure's size.
        /// </summary>
        private struct NOTIFYICONIDENTIFIER
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uID;
            public Guid guidItem;
        }

        /// <summary>
        /// Mirrors the Win32 RECT layout in the order left, top, right, bottom.
        /// </summary>
        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
        #endregion Structs

        #region Enums
        /// <summary>
        /// The screen edge where the taskbar sits, as derived by GetTaskBarLocation.
        /// </summary>
        private enum TaskBarLocation
        {
            TOP,
            BOTTOM,
            LEFT,
            RIGHT
        }
        #endregion Enums
    }
}
