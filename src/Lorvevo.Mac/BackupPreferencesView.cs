/*
 * Makes a view white once built: the handle constructor and the initWithCoder: constructor used
 * when unarchiving both call Initialize, which enables layer backing and then colors the layer.
 */
using AppKit;
using Foundation;

namespace Lorvevo.Mac
{
	[Register ("BackupPreferencesView")]
	public class BackupPreferencesView : NSView
	{
		public BackupPreferencesView (ObjCRuntime.NativeHandle handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public BackupPreferencesView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		private void Initialize()
		{
			WantsLayer = true;
			Layer.BackgroundColor = NSColor.White.CGColor;
		}
	}
}
