// Stand-in for AppKit of .NET for macOS, which cannot be had here: the enumerations the Mac front end
// uses, with AppKit's values.
using System;

namespace AppKit
{
    /// <summary>
    /// Each enumeration keeps only some of AppKit's members; NSEventModifierMask keeps none, where
    /// AppKit defines flags such as Shift and Command.
    /// </summary>
    [Flags]
    public enum NSTrackingAreaOptions : ulong
    {
        MouseEnteredAndExited = 0x01,
        ActiveInKeyWindow = 0x20,
        ActiveInActiveApp = 0x40,
        ActiveAlways = 0x80,
        InVisibleRect = 0x200,
    }

    public enum NSTextAlignment : ulong
    {
        Left = 0,
        Right = 1,
        Center = 2,
    }

    public enum NSLineBreakMode : ulong
    {
        ByWordWrapping = 0,
        TruncatingTail = 4,
    }

    public enum NSFocusRingType : ulong
    {
        None = 1,
    }

    public enum NSCellImagePosition : ulong
    {
        ImageOnly = 1,
    }

    public enum NSImageScale : ulong
    {
        AxesIndependently = 1,
    }

    [Flags]
    public enum NSWindowStyle : ulong
    {
        Borderless = 0,
        Titled = 1 << 0,
        Closable = 1 << 1,
        Miniaturizable = 1 << 2,
        Resizable = 1 << 3,
    }

    public enum NSBackingStore : ulong
    {
        Buffered = 2,
    }

    public enum NSProgressIndicatorStyle : ulong
    {
        Spinning = 1,
    }

    public enum NSApplicationActivationPolicy : long
    {
        Regular = 0,
        Accessory = 1,
    }

    public enum NSModalResponse : long
    {
        OK = 1,
        Cancel = 0,
    }

    [Flags]
    public enum NSCollectionViewScrollPosition : ulong
    {
        Bottom = 1 << 2,
    }

    public enum NSStatusItemLength : long
    {
        Variable = -1,
    }

    public enum NSEventType : ulong
    {
        LeftMouseDown = 1,
    }

    [Flags]
    public enum NSEventModifierMask : ulong
    {
    }
}
