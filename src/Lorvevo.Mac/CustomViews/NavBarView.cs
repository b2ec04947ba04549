/*
 * A breadcrumb bar with a fixed home button followed by one text button for each folder after
 * index 0, moving a button down a row when it would overflow the width. SetFolderStack stores the
 * list and calls Update. Update discards the previous buttons, lays out new ones and returns the
 * extra height the wrapping used so the caller can resize. Clicks are mapped back to folders by
 * button position, so _buttonsList order must match _navStack from index 1.
 */
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using Lorvevo.Desktop;
using Lorvevo.Models;

namespace Lorvevo.Mac.CustomViews
{
    [Register("NavBarView")]
    public class NavBarView : NSView
    {
        private const float BUTTONS_PADDING = 1;
        private const float STARTING_Y = 312;

        /// <summary>
        /// Index 0 is represented by the home button and gets no text button; this must be set
        /// before Update runs.
        /// </summary>
        private List<NavigationFolder> _navStack;

        private ImageButton _homeButton;
        private List<TextButton> _buttonsList;

        public event EventHandler HomeClicked;
        public event EventHandler<NavigationFolder> NavFolderClicked;

        public NavBarView()
        {
            Init();
        }

        public NavBarView(NativeHandle handle) : base(handle)
        {
            Init();
        }

        [Export("initWithFrame:")]
        public NavBarView(CGRect frameRect) : base(frameRect)
        {
            Init();
        }

        private void Init()
        {
            _homeButton = new ImageButton(new CGRect(0, 311, 34, 31), 5);
            _homeButton.SetImage("home");
            _homeButton.Activated += HomeButton_Activated;
            AddSubview(_homeButton);

            _buttonsList = new List<TextButton>();
        }

        private void HomeButton_Activated(object sender, EventArgs e)
        {
            HomeClicked?.Invoke(this, e);
        }

        public void SetFolderStack(List<NavigationFolder> navStack)
        {
            _navStack = navStack;
            Update();
        }

        public nfloat Update()
        {
            foreach (var button in _buttonsList)
            {
                button.RemoveFromSuperview();
                // Unsubscribing keeps discarded buttons from holding this view's handler.
                button.Activated -= TextButton_Activated;
            }

            _buttonsList.Clear();

            var x = _homeButton.Frame.X + _homeButton.Frame.Width + BUTTONS_PADDING;
            var y = (nfloat)STARTING_Y;

            // A stack of zero or one folder creates no buttons, and Update returns 0.
            for (var i = 1; i < _navStack.Count; ++i)
            {
                var navFolder = _navStack[i];
                // Only the last folder, the current one, gets OkColor.
                var isHighlighted = i == _navStack.Count - 1;

                var button = new TextButton(new CGRect(x, y, 1, 1));
                // Character 160 is a non-breaking space, so the arrow stays joined to the label.
                button.Setup("> " + (char)160 + navFolder.Label, "OpenSans-Regular", 15, isHighlighted ? LorvevoColors.OkColor : LorvevoColors.DarkTextColor);
                button.Activated += TextButton_Activated;

                // With a width of 400, x at 350 and an 80-wide button, 430 > 400, so the button
                // moves to x 0, y 282, and its width is clamped to 400. Only one move is made for
                // each button.
                if (button.Frame.X + button.Frame.Width > Frame.Width)
                {
                    y -= 30;
                    x = 0;
                    button.Frame = new CGRect(x, y, Math.Min(button.Frame.Width, Frame.Width), button.Frame.Height);
                }

                _buttonsList.Add(button);
                AddSubview(button);

                x += button.Frame.Width + BUTTONS_PADDING;
            }

            // After two wraps y is 252, so the bar reports 60 extra points.
            return STARTING_Y - y;
        }

        private void TextButton_Activated(object sender, EventArgs e)
        {
            var folderIndex = _buttonsList.IndexOf((TextButton)sender);
            // Adds 1 because the first button stands for stack index 1.
            NavFolderClicked?.Invoke(this, _navStack[folderIndex + 1]);
        }
    }
}
