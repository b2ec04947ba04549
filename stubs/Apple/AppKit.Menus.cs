// Stand-in for AppKit's menus and text attributes of .NET for macOS, which cannot be had here: a menu
// keeps its items and an item its title and custom view (the status item's menu is never drawn; a
// click on a custom row reaches its view as a mouse-up); a paragraph style and string attributes keep
// what is set on them.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Foundation;

namespace AppKit
{
    public class NSMenu : NSObject
    {
        private readonly List<NSMenuItem> _items = new List<NSMenuItem>();

        public virtual NSMenuItem[] Items => _items.ToArray();

        public virtual void AddItem(NSMenuItem newItem) => _items.Add(newItem);

        /// <summary>Closes the menu when it is open; a menu never drawn has nothing to close.</summary>
        public virtual void CancelTracking()
        {
        }
    }

    public class NSMenuItem : NSObject
    {
        public NSMenuItem(string title)
        {
            Title = title;
        }

        public virtual string Title { get; set; }

        public virtual NSView View { get; set; }
    }

    public class NSParagraphStyle : NSObject
    {
        public virtual NSTextAlignment Alignment { get; set; }

        public virtual NFloat LineSpacing { get; set; }

        public virtual NFloat MinimumLineHeight { get; set; }

        public virtual NFloat MaximumLineHeight { get; set; }
    }

    public class NSMutableParagraphStyle : NSParagraphStyle
    {
    }

    public class NSStringAttributes
    {
        public NSFont Font { get; set; }

        public NSColor ForegroundColor { get; set; }

        public NSParagraphStyle ParagraphStyle { get; set; }
    }
}
