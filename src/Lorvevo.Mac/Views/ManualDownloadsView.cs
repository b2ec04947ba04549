/*
 * Gives the manual downloads screen a layer-backed white background from both the handle and coder
 * construction paths; it adds no subviews or behaviour.
 */
using System;
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac.Views
{
	[Register ("ManualDownloadsView")]
	public class ManualDownloadsView : NSView
	{
		public ManualDownloadsView (NativeHandle handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public ManualDownloadsView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		void Initialize ()
		{
			WantsLayer = true;
			Layer.BackgroundColor = NSColor.White.CGColor;
		}
	}
}
