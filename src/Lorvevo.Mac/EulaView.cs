/*
 * Gives a view a white layer background; WantsLayer is set first because Layer stays unset on
 * views without layer backing.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac
{
	[Register ("EulaView")]
	public class EulaView : NSView
	{
		public EulaView (NativeHandle handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public EulaView (NSCoder coder) : base (coder)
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
