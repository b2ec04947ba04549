/*
 * Runs a single settings window whose content is swapped between storyboard screens kept on a
 * static stack. Static helpers reach the window through the last constructed controller, so one
 * must exist before they are called. When the window loads, it picks login or the main tabs from
 * saved session data. Pop-ups are overlaid on the current screen's view. Showing the window makes
 * the app a regular app, and closing it makes it an accessory again.
 */
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Mac.CustomViews;
using ObjCRuntime;

namespace Lorvevo.Mac
{
	[Register("SettingsWindowController")]
	public class SettingsWindowController : NSWindowController, INSWindowDelegate
	{
		/// <summary>
		/// Set by every constructor, so the most recent controller is the one all static members
		/// act on.
		/// </summary>
		private static SettingsWindowController instance;
		private static Stack<NSViewController> ViewControllers = new Stack<NSViewController>();

		#region EVENTS
		public event EventHandler WindowWillClose;
		#endregion

		#region ViewControllers
		public static NSViewController CurrentViewcontroller
		{
			get { return instance.ContentViewController; }
		}

		/// <summary>
		/// Clears history so the new screen becomes the only entry, and pop calls cannot go back
		/// past it.
		/// </summary>
		public static void SetViewController(string vcId)
		{
			ViewControllers.Clear();

			PushViewController(vcId);
		}

		public static void PushViewController(string vcId)
		{
			NSViewController vc = (NSViewController)instance.Storyboard.InstantiateControllerWithIdentifier(vcId);
			ViewControllers.Push(vc);
			
			// Replacing ContentViewController can resize the window to fit the new view, so the
			// frame is saved first and restored afterwards.
			CGRect frame = instance.Window.Frame;
			instance.ContentViewController = vc;
			instance.Window.SetFrame(frame, true);
		}

		public static void PopToRootViewController()
		{
			while (ViewControllers.Count > 1)
				PopViewController();
		}

		public static void PopViewController()
		{
			// The root entry is never popped; with one or zero entries this does nothing.
			if (ViewControllers.Count > 1)
			{
				ViewControllers.Pop();
				NSViewController vc = ViewControllers.Peek();

				CGRect frame = instance.Window.Frame;
				// Disposes the outgoing controller before it is detached; it has already left the
				// stack, so it is not reused.
				instance.ContentViewController.Dispose();
				instance.ContentViewController = vc;
				instance.Window.SetFrame(frame, true);
			}
		}
		#endregion

		#region PopUps
		public static void ShowConfirmPopup(string message, Action positiveCallback, Action negativeCallback)
		{
			// Each pop-up covers the current view's full bounds as a subview, so it belongs to
			// that screen's view.
			ConfirmPopupView confirmPopup = new ConfirmPopupView(instance.ContentViewController.View.Bounds);
			confirmPopup.SetMessage(message);
			confirmPopup.SetCallbacks(positiveCallback, negativeCallback);
			instance.ContentViewController.View.AddSubview(confirmPopup);
		}

		public static void ShowInfoPopup(string title, string message)
		{
			InfoPopupView infoPopupView = new InfoPopupView(instance.ContentViewController.View.Bounds);
			infoPopupView.SetTexts(title, message);
			instance.ContentViewController.View.AddSubview(infoPopupView);
		}

		public static void ShowInputPopup(string title, string placeholder, string imgName, int imgWidth, int imgHeight, InputPopupView.CreateDelegate positiveCallback)
		{
			InputPopupView input = new InputPopupView(instance.ContentViewController.View.Bounds);
			input.Setup(title, placeholder, imgName, imgWidth, imgHeight, positiveCallback);
			instance.ContentViewController.View.AddSubview(input);
		}
		#endregion

		#region  window life cycle
		// Called when created from unmanaged code
		public SettingsWindowController (NativeHandle handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public SettingsWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public SettingsWindowController () : base ("SettingsWindow")
		{
			Initialize ();
		}
		
		// Shared initialization code
		private void Initialize ()
		{
			instance = this;
		}

		public override void WindowDidLoad()
		{
			base.WindowDidLoad();
			string id = AppDelegate.AppSettings.Get<string>("session_id");
			string mail = AppDelegate.AppSettings.Get<string>("user_email");
			// A missing session id or email means no usable login, so the stack is reset to the
			// login screen alone.
			if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(mail))
				SetViewController("LoginVC");
			else
				SetViewController("MainTabVC");
		}

		public override void ShowWindow(NSObject sender)
		{
			// Centers a fixed 782×606 window on the main screen; on a 1440×900 screen, x=329 and
			// y=147.
			nfloat width = 782;
			nfloat height = 606;
			nfloat y = (NSScreen.MainScreen.Frame.Height - height) / 2;
			nfloat x = (NSScreen.MainScreen.Frame.Width - width) / 2;

			Window.SetFrame(new CGRect(x, y, width, height), true);
			// Regular policy shows the Dock icon and menu bar while the window is open; WillClose
			// switches back to Accessory.
			NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;
			Window.MakeKeyAndOrderFront(this);
			NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
		}

		[Export("windowWillClose:")]
		public void WillClose(NSNotification notification)
		{
			NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;

			// Subscribers get this controller as sender and null event args.
			WindowWillClose?.Invoke(this, null);
		}
		#endregion

		#region Properties
		/// <summary>
		/// Hides the base property with a cast, so the window must be a SettingsWindow or access
		/// throws.
		/// </summary>
		public new SettingsWindow Window
		{
			get { return (SettingsWindow)base.Window; }
		}
		#endregion
	}
}
