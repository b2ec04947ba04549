/*
 * Builds a header with a bold black caption and a thin gray rule, both sized to the view's width
 * at construction. All three constructors run the same setup. Callers change only the caption text
 * afterwards.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac
{
	public class AlbumFoldersHeaderView : NSView
	{
		private NSTextField _lblText;

		#region CONSTRUCTORS

		public AlbumFoldersHeaderView()
		{
			Init();
		}
		// Called when created programatically
		public AlbumFoldersHeaderView(CGRect frame) : base(frame)
		{
			Init();
		}
		// Called when created from unmanaged code
		public AlbumFoldersHeaderView(NativeHandle handle) : base(handle)
		{
			Init();
		}

		// Shared initialization code
		private void Init()
		{
			_lblText = new NSTextField { DrawsBackground = false, Editable = false, Selectable = false, Bezeled = false };
			_lblText.Font = NSFont.FromFontName("OpenSans-ExtraBold", 15);
			_lblText.TextColor = NSColor.Black;

			// Widths come from Frame at init and are never updated, so the parameterless
			// constructor gives zero-width subviews, and later resizing leaves them as they are.
			_lblText.Frame = new CGRect(0, 15, Frame.Width, 30);
			this.AddSubview(_lblText);

			NSTextField line = new NSTextField { DrawsBackground = true, StringValue = String.Empty, Editable = false, Selectable = false, Bezeled = false, BackgroundColor = LorvevoColors.GrayLineColor };
			line.Frame = new CGRect(0, 15, Frame.Width, 1);
			this.AddSubview(line);
		}
		#endregion

		#region HEADER CONTENT

		public void SetText(string text)
		{
			_lblText.StringValue = text;
		}
		#endregion
	}
}
