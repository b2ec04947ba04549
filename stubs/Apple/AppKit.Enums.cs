// Stand-in for AppKit of .NET for macOS, which cannot be had here: the enumerations the Mac front end
// uses, with AppKit's values.
using System;

namespace AppKit
{
    [Flags]
    public enum NSTrackingAreaOptions : ulong
    {
        MouseEnteredAndExited = 0x01,
        MouseMoved = 0x02,
        CursorUpdate = 0x04,
        ActiveWhenFirstResponder = 0x10,
        ActiveInKeyWindow = 0x20,
        ActiveInActiveApp = 0x40,
        ActiveAlways = 0x80,
        AssumeInside = 0x100,
        InVisibleRect = 0x200,
    }

    public enum NSTextAlignment : ulong
    {
        Left = 0,
        Right = 1,
        Center = 2,
        Justified = 3,
        Natural = 4,
    }

    public enum NSLineBreakMode : ulong
    {
        ByWordWrapping = 0,
        CharWrapping = 1,
        Clipping = 2,
        TruncatingHead = 3,
        TruncatingTail = 4,
        TruncatingMiddle = 5,
    }

    public enum NSFocusRingType : ulong
    {
        Default = 0,
        None = 1,
        Exterior = 2,
    }

    public enum NSCellImagePosition : ulong
    {
        NoImage = 0,
        ImageOnly = 1,
        ImageLeft = 2,
        ImageRight = 3,
        ImageBelow = 4,
        ImageAbove = 5,
        ImageOverlaps = 6,
    }

    public enum NSImageScale : ulong
    {
        ProportionallyDown = 0,
        AxesIndependently = 1,
        None = 2,
        ProportionallyUpOrDown = 3,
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
        Retained = 0,
        Nonretained = 1,
        Buffered = 2,
    }

    public enum NSProgressIndicatorStyle : ulong
    {
        Bar = 0,
        Spinning = 1,
    }

    public enum NSApplicationActivationPolicy : long
    {
        Regular = 0,
        Accessory = 1,
        Prohibited = 2,
    }

    public enum NSModalResponse : long
    {
        OK = 1,
        Cancel = 0,
        Stop = -1000,
        Abort = -1001,
        Continue = -1002,
    }

    [Flags]
    public enum NSCollectionViewScrollPosition : ulong
    {
        None = 0,
        Top = 1 << 0,
        CenteredVertically = 1 << 1,
        Bottom = 1 << 2,
        NearestHorizontalEdge = 1 << 9,
        Left = 1 << 3,
        CenteredHorizontally = 1 << 4,
        Right = 1 << 5,
    }

    public enum NSStatusItemLength : long
    {
        Variable = -1,
        Square = -2,
    }

    public enum NSEventType : ulong
    {
        LeftMouseDown = 1,
        LeftMouseUp = 2,
        RightMouseDown = 3,
        RightMouseUp = 4,
        MouseMoved = 5,
        MouseEntered = 8,
        MouseExited = 9,
    }

    [Flags]
    public enum NSEventModifierMask : ulong
    {
        AlphaShiftKeyMask = 1 << 16,
        ShiftKeyMask = 1 << 17,
        ControlKeyMask = 1 << 18,
        AlternateKeyMask = 1 << 19,
        CommandKeyMask = 1 << 20,
    }
}
