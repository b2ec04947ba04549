// Stand-in for QuickLookThumbnailing of .NET for macOS, which cannot be had here. There is no
// thumbnail generator on this system, so every request fails the way QuickLook reports a failed
// generation, and callers fall back to their own image.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Foundation;

namespace QuickLookThumbnailing
{
    [Flags]
    public enum QLThumbnailGenerationRequestRepresentationTypes : ulong
    {
        Thumbnail = 1 << 2,
    }

    public class QLThumbnailGenerationRequest : NSObject
    {
        public QLThumbnailGenerationRequest(NSUrl url, CGSize size, NFloat scale, QLThumbnailGenerationRequestRepresentationTypes representationTypes)
        {
        }
    }

    public class QLThumbnailRepresentation : NSObject
    {
        public virtual NSImage NSImage { get; internal set; }
    }

    public class QLThumbnailGeneratorResult
    {
        public QLThumbnailRepresentation Arg1 { get; set; }
    }

    public class QLThumbnailGenerator : NSObject
    {
        /// <summary>QLThumbnailErrorGenerationFailed.</summary>
        private const int GenerationFailed = 0;

        public static QLThumbnailGenerator SharedGenerator { get; } = new QLThumbnailGenerator();

        public virtual Task<QLThumbnailGeneratorResult> GenerateRepresentationsAsync(QLThumbnailGenerationRequest request) =>
            Task.FromException<QLThumbnailGeneratorResult>(new NSErrorException(NSError.FromDomain(new NSString("QLThumbnailErrorDomain"), GenerationFailed)));
    }
}
