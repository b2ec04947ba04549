// Stand-in for CoreGraphics of .NET for macOS, which cannot be had here: the geometry structs and a
// colour holding its components.
using System;
using System.Runtime.InteropServices;
using ObjCRuntime;

namespace CoreGraphics
{
    /// <summary>
    /// Unlike the real CGPoint, this one defines no == or != operators, so two points can only be
    /// compared with Equals.
    /// </summary>
    public struct CGPoint : IEquatable<CGPoint>
    {
        public static readonly CGPoint Empty;

        public CGPoint(NFloat x, NFloat y)
        {
            X = x;
            Y = y;
        }

        public CGPoint(float x, float y) : this((NFloat)x, (NFloat)y)
        {
        }

        public NFloat X { get; set; }

        public NFloat Y { get; set; }

        public bool Equals(CGPoint other) => X == other.X && Y == other.Y;

        public override bool Equals(object obj) => obj is CGPoint other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(X, Y);

        public override string ToString() => $"{{X={X}, Y={Y}}}";
    }

    public struct CGSize : IEquatable<CGSize>
    {
        public static readonly CGSize Empty;

        public CGSize(NFloat width, NFloat height)
        {
            Width = width;
            Height = height;
        }

        public CGSize(double width, double height) : this((NFloat)width, (NFloat)height)
        {
        }

        public CGSize(float width, float height) : this((NFloat)width, (NFloat)height)
        {
        }

        public NFloat Width { get; set; }

        public NFloat Height { get; set; }

        public bool Equals(CGSize other) => Width == other.Width && Height == other.Height;

        public override bool Equals(object obj) => obj is CGSize other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Width, Height);

        public static bool operator ==(CGSize left, CGSize right) => left.Equals(right);

        public static bool operator !=(CGSize left, CGSize right) => !left.Equals(right);

        public override string ToString() => $"{{Width={Width}, Height={Height}}}";
    }

    /// <summary>
    /// As with CGPoint, this CGRect has no == or != operators, which the real struct has, so
    /// rectangles are compared with Equals.
    /// </summary>
    public struct CGRect : IEquatable<CGRect>
    {
        public static readonly CGRect Empty;

        public CGRect(NFloat x, NFloat y, NFloat width, NFloat height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public CGRect(double x, double y, double width, double height) : this((NFloat)x, (NFloat)y, (NFloat)width, (NFloat)height)
        {
        }

        public CGRect(float x, float y, float width, float height) : this((NFloat)x, (NFloat)y, (NFloat)width, (NFloat)height)
        {
        }

        public CGRect(CGPoint location, CGSize size) : this(location.X, location.Y, size.Width, size.Height)
        {
        }

        public NFloat X { get; set; }

        public NFloat Y { get; set; }

        public NFloat Width { get; set; }

        public NFloat Height { get; set; }

        public CGPoint Location => new CGPoint(X, Y);

        public CGSize Size => new CGSize(Width, Height);

        public bool Equals(CGRect other) => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;

        public override bool Equals(object obj) => obj is CGRect other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);

        public override string ToString() => $"{{X={X}, Y={Y}, Width={Width}, Height={Height}}}";
    }

    public class CGColor : NativeObject
    {
        public CGColor(NFloat red, NFloat green, NFloat blue, NFloat alpha)
        {
            Components = new[] { red, green, blue, alpha };
        }

        public NFloat[] Components { get; }
    }
}
