/*
 * Base for the Windows view models, giving each a busy flag that views bind to and a navigation
 * service the page hands in. It also keeps one cancellation source shared by every call on the
 * instance. GetCancellationToken replaces that source unless reuse is asked for, and Dispose
 * cancels whatever is still outstanding.
 */
using Lorvevo.Models;
using Lorvevo.Models.Database;
using Lorvevo.Services;
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Networking;
using Microsoft.Maui.ApplicationModel;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Windows.ViewModels {
    public class BaseViewModel : BindableBase, IDisposable {
        CancellationTokenSource cancellationTokenSource;
        bool _isBusy;
        System.Windows.Navigation.NavigationService _navigation;

        public bool IsBusy {
            get { return _isBusy; }
            set { SetProperty(ref _isBusy, value); }
        }
        public System.Windows.Navigation.NavigationService Navigation {
            get { return _navigation; }
        }

        public virtual void SetNavigation(System.Windows.Navigation.NavigationService nav) {
            _navigation = nav;
        }

        /// <summary>
        /// With reUse true and a live source, the same token comes back so several calls share one
        /// cancellation; otherwise any earlier operation is cancelled before a new source is made.
        /// </summary>
        public CancellationToken GetCancellationToken(bool reUse = false) {
            if(reUse && cancellationTokenSource != null)
                return cancellationTokenSource.Token;
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = new CancellationTokenSource();
            return cancellationTokenSource.Token;
        }
        public void CancelCancellationToken() {
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            // Cleared so that a later GetCancellationToken(true) builds a fresh source rather than
            // reading a disposed one.
            cancellationTokenSource = null;
        }

        public virtual void SetExtraData(Dictionary<string, string> extraData) { }

        public void Dispose() {
            CancelCancellationToken();
        }
    }
}
