/*
 * Gives a view a white background whether it is loaded from a nib or wrapped around a native
 * handle, since both constructors call Initialize, which turns on layer backing first so Layer
 * exists to color.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac
{
	[Register ("AccountCreatedView")]
	public class AccountCreatedView : NSView
	{
		public AccountCreatedView (NativeHandle handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public AccountCreatedView (NSCoder coder) : base (coder)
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
