/*
 * Fills a view registered under its class name with white; Initialize enables a backing layer
 * before setting its color, and both construction paths run it.
 */
using AppKit;
using Foundation;

namespace Lorvevo.Mac
{
	[Register ("AlbumSelectionView")]
	public class AlbumSelectionView : NSView
	{
		public AlbumSelectionView (ObjCRuntime.NativeHandle handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public AlbumSelectionView (NSCoder coder) : base (coder)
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
