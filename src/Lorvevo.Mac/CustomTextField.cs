/*
 * A text field subclass registered under the Objective-C name CustomTextField, so native UI files
 * can create it through the handle constructor. It adds no behaviour.
 */
using System;
using System.Linq;
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac
{
	[Register("CustomTextField")]
	public class CustomTextField : NSTextField
	{
		#region Constructors

		// Called when created from unmanaged code
		public CustomTextField(NativeHandle handle) : base(handle)
        {
        }
		
		void ReleaseDesignerOutlets()
		{
		}
		
		#endregion
	}
}
