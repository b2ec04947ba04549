/*
 * Offers one update command that downloads an installer from Utils.AppInstallerUrl into a newly
 * created temporary folder, starts it, and then shuts the application down. IsBusy makes a second
 * click do nothing while the download is still running. Any failure is logged and leaves the
 * application running.
 */
using Lorvevo.Core.Resources;
using Microsoft.Maui.Controls;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;

namespace Lorvevo.Windows.ViewModels {
    class ForceUpdateViewModel : BaseViewModel {

        public Command UpdateCommand { get; private set; }

        public ForceUpdateViewModel() {
            UpdateCommand = new Command(() => OnUpdate().SafeFireAndForget());
        }

        private async Task OnUpdate() {
            if(IsBusy) return;
            IsBusy = true;

            try {
                // Each run gets its own new temp subdirectory, so an earlier download never
                // collides with this file name.
                string exePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ZensabexCloud.Win.exe");
                using(WebClient client = new WebClient()) {
                    await client.DownloadFileTaskAsync(Utils.AppInstallerUrl, exePath);
                    FileInfo fi = new FileInfo(exePath);
                    // Shutdown happens only when the file is actually on disk.
                    if(fi.Exists) {
                        Process.Start(exePath);
                        System.Windows.Application.Current.Shutdown();
                    }
                }
            }
            catch(Exception ex) {
                App.Analytics.LogException("ForceUpdateVM.OnUpdate", ex);
            }
            finally {
                IsBusy = false;
            }
        }
    }
}
