/*
 * Builds a transfer-list header: a rounded bar with white text, an expand/collapse toggle on the
 * left, and reload and close buttons on the right. Each button click only raises a matching public
 * event, with the header as sender. The owner must answer by calling SetCollapsed or ShowReload to
 * change what is shown, since the header never changes its own state.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Mac.CustomViews;
using ObjCRuntime;

namespace Lorvevo.Mac
{
	public class TransfersHeaderView : NSView
	{
		private NSTextField _lblBg;
		private NSTextField _lblText;
		private ImageButton _btnExpanded;
		private ImageButton _btnCollapsed;
		private ImageButton _btnReload;
		private ImageButton _btnClose;
		private bool _collapsed;

		#region CONSTRUCTORS

		public TransfersHeaderView()
		{
			Init();
		}
		// Called when created programatically
		public TransfersHeaderView(CGRect frame) : base(frame)
		{
			Init();
		}
		// Called when created from unmanaged code
		public TransfersHeaderView(NativeHandle handle) : base(handle)
		{
			Init();
		}

		// Shared initialization code
		private void Init()
		{
			// The text field serves only as a colored, rounded backdrop; SetBackgroundColor later
			// recolors it.
			_lblBg = new NSTextField { DrawsBackground = true, StringValue = String.Empty, Editable = false, Selectable = false, Bezeled = false };
			_lblBg.WantsLayer = true;
			_lblBg.Layer.CornerRadius = 4;
			_lblBg.BackgroundColor = LorvevoColors.GrayLineColor;
			_lblBg.Frame = new CGRect(10, 10, Frame.Width - 20, 23);
			this.AddSubview(_lblBg);

			_lblText = new NSTextField { DrawsBackground = false, Editable = false, Selectable = false, Bezeled = false };
			_lblText.Font = NSFont.FromFontName("OpenSans-Regular", 11);
			_lblText.TextColor = NSColor.White;
			_lblText.Frame = new CGRect(35, 6, Frame.Width, 25);
			this.AddSubview(_lblText);

			// The expanded and collapsed buttons share one frame, so only one may be visible at a
			// time; SetCollapsed keeps exactly one hidden.
			_btnExpanded = new ImageButton(new CGRect(16, 12.5, 19, 19), (int)ImageButtonOrder.T_Second);
			_btnExpanded.SetImage("expanded");
			_btnExpanded.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
			_btnExpanded.Activated += Expanded_Activated;
			this.AddSubview(_btnExpanded);

			_btnCollapsed = new ImageButton(new CGRect(16, 12.5, 19, 19), (int)ImageButtonOrder.T_Second);
			_btnCollapsed.SetImage("collapsed");
			_btnCollapsed.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
			_btnCollapsed.Hidden = true;
			_btnCollapsed.Activated += Collapsed_Activated;
			this.AddSubview(_btnCollapsed);

			// The right-side buttons are placed from the width at init; for a 300-point-wide
			// header, reload sits at x=240 and close at x=265.
			_btnReload = new ImageButton(new CGRect(Frame.Width - 60, 10.5, 22, 22), (int)ImageButtonOrder.T_Fifth);
			_btnReload.SetImage("reload_white");
			_btnReload.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
			// Reload stays hidden until the owner calls ShowReload(true).
			_btnReload.Hidden = true;
			_btnReload.Activated += Reload_Activated;
			this.AddSubview(_btnReload);

			_btnClose = new ImageButton(new CGRect(Frame.Width - 35, 11.5, 20, 20), (int)ImageButtonOrder.T_Fifth);
			_btnClose.SetImage("close_white");
			_btnClose.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
			_btnClose.Activated += Close_Activated;
			this.AddSubview(_btnClose);
		}

		private void Close_Activated(object sender, EventArgs e)
		{
			Closed?.Invoke(this, e);
		}

		private void Reload_Activated(object sender, EventArgs e)
		{
			Reloaded?.Invoke(this, e);
		}

		private void Collapsed_Activated(object sender, EventArgs e)
		{
			Collapsed?.Invoke(this, e);
		}

		private void Expanded_Activated(object sender, EventArgs e)
		{
			Expanded?.Invoke(this, e);
		}
		#endregion

		#region HEADER CONTENT

		public void SetText(string text)
		{
			_lblText.StringValue = text;
		}

		public void ShowReload(bool show)
		{
			_btnReload.Hidden = !show;
		}

		/// <summary>
		/// Clicking a toggle does not flip it; the owner should call this after handling Expanded
		/// or Collapsed, or the arrow stays the same.
		/// </summary>
		public void SetCollapsed(bool collapsed)
		{
			_collapsed = collapsed;
			_btnCollapsed.Hidden = !_collapsed;
			_btnExpanded.Hidden = _collapsed;
		}

		public void SetBackgroundColor(NSColor color)
		{
			_lblBg.BackgroundColor = color;
		}
		#endregion

		#region EVENTS
		public event EventHandler Expanded;
		public event EventHandler Collapsed;
		public event EventHandler Reloaded;
		public event EventHandler Closed;

		#endregion
	}
}
