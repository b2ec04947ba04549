/*
 * Gives every screen controller a shared busy flag and a single cancellation source that callers
 * use to abandon async work tied to the view. GetCancellationToken either hands back the live
 * token or, by default, cancels and disposes the previous source before creating a new one, so
 * starting new work cancels the old. CancelCancellationToken cancels and forgets the source
 * without replacing it.
 */
using System;
using System.Threading;

namespace Lorvevo.Mac
{
    /// <summary>
    /// Base class used for all the application controllers.
    /// </summary>
    public class BaseViewController : AppKit.NSViewController
    {
        /// <summary>
        /// The cancellation token source associated to the view
        /// </summary>
        CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Indicates if the view is busy.
        /// Can be use when you do not want a user to access to use a control (button) when another asynchronous process is running.
        /// </summary>
        public bool IsBusy { get; protected set; } = false;

        /// <summary>
        /// Gets the cancellation token associated to the view. Each time this method is called,
        /// the current cancellation token is discarded and a new one is created.
        /// </summary>
        /// <param name="reUse">
        /// <c>True</c> to reuse the cancellation token if present, <c>false</c> will always return a new instance.
        /// </param>
        public CancellationToken GetCancellationToken(bool reUse = false)
        {
            // With reUse, an existing source is shared so several operations can be cancelled
            // together; if none exists yet, one is created below.
            if (reUse && this.cancellationTokenSource != null)
            {
                return this.cancellationTokenSource.Token;
            }

            // Cancel pending operations and release resources
            this.cancellationTokenSource?.Cancel();
            // Cancel runs before Dispose so operations still holding the old token observe the
            // cancellation.
            this.cancellationTokenSource?.Dispose();

            // Create a new cancellation token
            this.cancellationTokenSource = new CancellationTokenSource();
            return this.cancellationTokenSource.Token;
        }

        /// <summary>
        /// Cancels any pending asynchronous process associated to the view.
        /// </summary>
        public void CancelCancellationToken()
        {
            // Cancel pending operations and release resources
            this.cancellationTokenSource?.Cancel();
            this.cancellationTokenSource?.Dispose();
            // Clearing the field makes a later reUse call build a fresh source instead of reading
            // the Token of a disposed one, which would throw ObjectDisposedException.
            this.cancellationTokenSource = null;
        }

        #region Constructors

        public BaseViewController(ObjCRuntime.NativeHandle handle) : base(handle) { }
        [Foundation.Export("initWithCoder:")]
        public BaseViewController(Foundation.NSCoder coder) : base(coder) { }
        public BaseViewController(String nibNameOrNull, Foundation.NSBundle bundle) : base(nibNameOrNull, bundle) { }

        #endregion
    }
}
