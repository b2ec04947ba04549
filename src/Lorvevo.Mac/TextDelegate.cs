/*
 * A text field delegate whose editing-began handler only forwards to the base class, adding no
 * behaviour.
 */
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac
{
    public class TextDelegate : NSTextFieldDelegate
    {
        public override void EditingBegan(NSNotification notification)
        {
            base.EditingBegan(notification);
        }
    }
}
