/*
 * Shows a modal yes/no confirmation over its parent: a translucent full-size backdrop with a
 * centred white box holding a title, a message and two buttons. All child views are built in Init,
 * which every constructor calls, so the layout is fixed at construction. Callers set the text with
 * SetMessage and the actions with SetCallbacks, then add the view on top of the content. Either
 * button detaches the popup and then runs its own action.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using Lorvevo;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac.CustomViews
{
    [Register("ConfirmPopupView")]
    public class ConfirmPopupView : NSView
    {
        #region Attributes

        private NSTextField _lblTitle;
        private NSTextField _lblText;
        private BackgroundButton _btnYes;
        private BackgroundButton _btnNo;
        /// <summary>
        /// Both actions stay null until SetCallbacks is called, and the handlers skip a null
        /// action.
        /// </summary>
        private Action _positiveCallback;
        private Action _negativeCallback;

        #endregion

        #region Constructors

        public ConfirmPopupView ()
        {
            Init();
        }
		
		public ConfirmPopupView (NativeHandle handle) : base (handle)
		{
            Init();
		}
		
		[Export("initWithFrame:")]
		public ConfirmPopupView (CGRect frameRect) : base (frameRect)
		{
            Init();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Centring uses Bounds as they are at construction and is never recomputed, so the box
        /// stays put if the popup is resized later.
        /// </summary>
        private void Init()
        {
            WantsLayer = true;
            Layer.BackgroundColor = NSColor.FromRgba(0, 0, 0, 100).CGColor;

            int boxWidth = 410;
            int boxHeight = 240;

            // For a 1000x800 frame the box origin is ((1000-410)/2, (800-240)/2) = (295, 280);
            // with the parameterless constructor the bounds are empty and the origin is (-205,
            // -120).
            var box = new NSView(new CGRect((Bounds.Width - boxWidth)/2f, (Bounds.Height - boxHeight)/2f, boxWidth, boxHeight));
            box.WantsLayer = true;
            box.Layer.BackgroundColor = NSColor.White.CGColor;
            AddSubview(box);

            // Titre
            _lblTitle = new NSTextField(new CGRect(0, boxHeight-70, boxWidth, 39));
            _lblTitle.Font = NSFont.FromFontName("OpenSans-Bold", 24);
            _lblTitle.TextColor = LorvevoColors.DarkTextColor;
            _lblTitle.Alignment = NSTextAlignment.Center;
            _lblTitle.Editable = false;
            _lblTitle.Selectable = false;
            _lblTitle.Bordered = false;
            _lblTitle.Bezeled = false;
            _lblTitle.DrawsBackground = false;
            _lblTitle.StringValue = DesktopStrings.confirm;
            box.AddSubview(_lblTitle);

            // Texte d'info
            _lblText = new NSTextField(new CGRect(30, boxHeight-175, boxWidth-60, 90));
            _lblText.Font = NSFont.FromFontName("OpenSans-Regular", 18);
            _lblText.TextColor = LorvevoColors.DarkTextColor;
            _lblText.Alignment = NSTextAlignment.Center;
            _lblText.Editable = false;
            _lblText.Selectable = false;
            _lblText.Bordered = false;
            _lblText.Bezeled = false;
            _lblText.DrawsBackground = false;
            _lblText.LineBreakMode = NSLineBreakMode.ByWordWrapping;
            _lblText.UsesSingleLineMode = false;
            box.AddSubview(_lblText);

            // Bouton No
            _btnNo = new BackgroundButton(new CGRect(20, 20, 176, 38));
            _btnNo.SetText(DesktopStrings.no);
            _btnNo.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
            _btnNo.Activated += No_Activated;
            box.AddSubview(_btnNo);

            // Bouton Yes
            _btnYes = new BackgroundButton(new CGRect(boxWidth - 196, 20, 176, 38));
            _btnYes.SetText(DesktopStrings.yes);
            _btnYes.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
            _btnYes.Activated += Yes_Activated;
            box.AddSubview(_btnYes);
        }

        public void SetMessage(string message)
        {
            _lblText.StringValue = message;
            // The line spacing is applied again every time the message changes, after the new
            // string is assigned.
            _lblText.SetLineSpacing(4, 21, NSTextAlignment.Center);
        }

        /// <summary>
        /// Each call replaces both actions; passing null for one makes that button only close the
        /// popup.
        /// </summary>
        public void SetCallbacks(Action positiveCallback, Action negativeCallback)
        {
            _positiveCallback = positiveCallback;
            _negativeCallback = negativeCallback;
        }

        private void Yes_Activated(object sender, EventArgs e)
        {
            // The popup leaves the view hierarchy before the action runs, so the action never sees
            // it on screen.
            RemoveFromSuperview();
            _positiveCallback?.Invoke();
        }

        private void No_Activated(object sender, EventArgs e)
        {
            RemoveFromSuperview();
            _negativeCallback?.Invoke();
        }

        #endregion

        #region Events
        
        /// <summary>
        /// Base is never called, so clicks on the backdrop stop here, while the buttons still
        /// handle their own clicks.
        /// </summary>
        public override void MouseDown(NSEvent theEvent)
        {
            // intercepte l'événement pour bloquer le clic sur les éléments parent
        }

        #endregion
    }
}
