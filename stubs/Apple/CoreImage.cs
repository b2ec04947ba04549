// Stand-in for CoreImage of .NET for macOS, which cannot be had here: filters and colours keep what is
// set on them; nothing is drawn.
using CoreGraphics;
using Foundation;

namespace CoreImage
{
    public class CIColor : NSObject
    {
        public CGColor CGColor { get; private set; }

        public static CIColor FromCGColor(CGColor c) => new CIColor { CGColor = c };
    }

    public class CIFilter : NSObject
    {
    }

    public class CIColorMonochrome : CIFilter
    {
        public CIColor Color { get; set; }

        public float Intensity { get; set; }
    }
}
