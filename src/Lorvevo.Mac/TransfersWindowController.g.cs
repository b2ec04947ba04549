namespace Lorvevo.Mac {
	[global::Foundation.Register ("TransfersWindowController", false)]
	public partial class TransfersWindowController : global::AppKit.NSWindowController, global::AppKit.INSWindowDelegate {

		private void Init ()
		{
			Instance = this;
		}

		public TransfersWindowController (ObjCRuntime.NativeHandle handle) : base (handle)
		{
			_height = 450;
			Init ();
		}
		[global::Foundation.Export ("initWithCoder:")]
		public TransfersWindowController (global::Foundation.NSCoder coder) : base (coder)
		{
			_height = 450;
			Init ();
		}
		public TransfersWindowController () : base ("TransfersWindow")
		{
			_height = 450;
			Init ();
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
		}

		[global::Foundation.Export ("windowDidResignKey:")]
		public void DidResignKey (global::Foundation.NSNotification notification)
		{
			if (! ShowingPopup)
				Window.Close();
		}

		[global::Foundation.Export ("windowWillClose:")]
		public void WillClose(Foundation.NSNotification notification)
		{
			WindowWillClose?.Invoke (this, null);
		}

		public event System.EventHandler WindowWillClose;

		public override void ShowWindow (global::Foundation.NSObject sender)
		{
			Window.IsMovable = false;
			((TransfersViewController)ContentViewController).UpdateWindowHeight ();
			AppKit.NSApplication.SharedApplication.ActivateIgnoringOtherApps (true);
			Window.MakeKeyAndOrderFront (this);
		}

		public void SetHeight (System.Runtime.InteropServices.NFloat newHeight)
		{
			try
			{
				_height = newHeight;
				var width = 346.0F;
				var calibratedStatusBar = AppDelegate.StatusItem?.Button;
				if (calibratedStatusBar != null)
				{
					var newFrameFromCalibratedStatusBar = calibratedStatusBar.ConvertRectToView (calibratedStatusBar.Bounds, null);
					var newFrame = calibratedStatusBar.Window?.ConvertRectToScreen (newFrameFromCalibratedStatusBar) ?? CoreGraphics.CGRect.Empty;
					var x = newFrame.X + newFrame.Width - width;
					var screen = calibratedStatusBar.Window?.Screen;
					var y = screen!.Frame.Y + screen!.Frame.Height - _height;
					Window?.SetFrame (new CoreGraphics.CGRect (x, y, Window.Frame.Width, newHeight), true, true);
				}
			}
			catch (System.Exception ex)
			{
				AppDelegate.Analytics.LogException ("TransfersWindowController.SetHeight", ex);
			}
		}

		public new TransfersWindow Window => (TransfersWindow) base.Window;
	}
}
