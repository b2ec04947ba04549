/*
 * Registers a window subclass with the Objective-C runtime so nib files can create it; it adds no
 * behavior.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac;

[Register("SettingsWindow")]
public class SettingsWindow: NSWindow
{
	public SettingsWindow(NativeHandle handle) : base(handle)
	{
	}

	[Export("initWithCoder:")]
	public SettingsWindow(NSCoder coder) : base(coder)
	{
	}

	public override void AwakeFromNib()
	{
		base.AwakeFromNib();
	}
}
