/*
 * Registers a window subclass with the Objective-C runtime for nib loading and lets it become the
 * key and main window.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac;

[Register("TransfersWindow")]
public class TransfersWindow : NSWindow
{
	public TransfersWindow(NativeHandle handle) : base(handle)
	{
	}

	[Export("initWithCoder:")]
	public TransfersWindow(NSCoder coder) : base(coder)
	{
	}

	public override void AwakeFromNib()
	{
		base.AwakeFromNib();
	}

	/// <summary>
	/// Returning true lets this window take keyboard focus whatever its style mask.
	/// </summary>
	public override bool CanBecomeKeyWindow
	{
		get
		{
			return true;
		}
	}

	public override bool CanBecomeMainWindow
	{
		get
		{
			return true;
		}
	}
}
