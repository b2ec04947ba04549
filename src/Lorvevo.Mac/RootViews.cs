/*
 * Root views of the screens whose controllers cast View to their own class. Like AccountView, each
 * is a layer-backed view painted white, built from the interface file or around a native handle.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac
{
	/// <summary>
	/// WhiteRootView carries all the shared setup. Both of its constructors run Initialize, and the
	/// nine registered subclasses below add no members of their own; each only forwards its two
	/// constructors. Changing Initialize therefore changes every screen root at once.
	/// </summary>
	public class WhiteRootView : NSView
	{
		/// <summary>
		/// Used when the runtime wraps a view object that already exists natively.
		/// </summary>
		public WhiteRootView (NativeHandle handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public WhiteRootView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		private void Initialize ()
		{
			// WantsLayer has to come first, because the view has no backing layer until it is set
			// and Layer would be null on the next line.
			WantsLayer = true;
			Layer.BackgroundColor = NSColor.White.CGColor;
		}
	}

	/// <summary>
	/// The registered name is how the interface file finds this class; renaming either side breaks
	/// the link.
	/// </summary>
	[Register ("LoginView")]
	public class LoginView : WhiteRootView
	{
		public LoginView (NativeHandle handle) : base (handle) { }
		/// <summary>
		/// Exported as initWithCoder: so that decoding the view from the interface file reaches
		/// this constructor and, through the base, Initialize.
		/// </summary>
		[Export ("initWithCoder:")]
		public LoginView (NSCoder coder) : base (coder) { }
	}

	[Register ("RegisterView")]
	public class RegisterView : WhiteRootView
	{
		public RegisterView (NativeHandle handle) : base (handle) { }
		[Export ("initWithCoder:")]
		public RegisterView (NSCoder coder) : base (coder) { }
	}

	[Register ("OnBoardingView")]
	public class OnBoardingView : WhiteRootView
	{
		public OnBoardingView (NativeHandle handle) : base (handle) { }
		[Export ("initWithCoder:")]
		public OnBoardingView (NSCoder coder) : base (coder) { }
	}

	[Register ("ModeChooserView")]
	public class ModeChooserView : WhiteRootView
	{
		public ModeChooserView (NativeHandle handle) : base (handle) { }
		[Export ("initWithCoder:")]
		public ModeChooserView (NSCoder coder) : base (coder) { }
	}

	[Register ("MainTabView")]
	public class MainTabView : WhiteRootView
	{
		public MainTabView (NativeHandle handle) : base (handle) { }
		[Export ("initWithCoder:")]
		public MainTabView (NSCoder coder) : base (coder) { }
	}

	[Register ("ManualModeView")]
	public class ManualModeView : WhiteRootView
	{
		public ManualModeView (NativeHandle handle) : base (handle) { }
		[Export ("initWithCoder:")]
		public ManualModeView (NSCoder coder) : base (coder) { }
	}

	[Register ("ManualUploadView")]
	public class ManualUploadView : WhiteRootView
	{
		public ManualUploadView (NativeHandle handle) : base (handle) { }
		[Export ("initWithCoder:")]
		public ManualUploadView (NSCoder coder) : base (coder) { }
	}

	[Register ("SettingsView")]
	public class SettingsView : WhiteRootView
	{
		public SettingsView (NativeHandle handle) : base (handle) { }
		[Export ("initWithCoder:")]
		public SettingsView (NSCoder coder) : base (coder) { }
	}

	/// <summary>
	/// As with the others, the registered name matches the class name.
	/// </summary>
	[Register ("TransfersView")]
	public class TransfersView : WhiteRootView
	{
		public TransfersView (NativeHandle handle) : base (handle) { }
		[Export ("initWithCoder:")]
		public TransfersView (NSCoder coder) : base (coder) { }
	}
}
