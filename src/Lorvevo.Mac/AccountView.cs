/*
 * Paints a layer-backed view white whether it is created from an archived nib or wrapped around an
 * existing native handle.
 */
using AppKit;
using Foundation;

namespace Lorvevo.Mac
{
	[Register ("AccountView")]
	public class AccountView : NSView
	{
		public AccountView (ObjCRuntime.NativeHandle handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public AccountView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		private void Initialize ()
		{
			WantsLayer = true;
			Layer.BackgroundColor = NSColor.White.CGColor;
		}
	}
}
