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
        Icon = 1 << 0,
        LowQualityThumbnail = 1 << 1,
        Thumbnail = 1 << 2,
        All = ulong.MaxValue,
    }

    public enum QLThumbnailRepresentationType : long
    {
        Icon = 0,
        LowQualityThumbnail = 1,
        Thumbnail = 2,
    }

    public class QLThumbnailGenerationRequest : NSObject
    {
        public QLThumbnailGenerationRequest(NSUrl url, CGSize size, NFloat scale, QLThumbnailGenerationRequestRepresentationTypes representationTypes)
        {
            Url = url;
            Size = size;
        }

        internal NSUrl Url { get; }

        public virtual CGSize Size { get; }
    }

    public class QLThumbnailRepresentation : NSObject
    {
        public virtual NSImage NSImage { get; internal set; }

        public virtual QLThumbnailRepresentationType Type { get; internal set; }
    }

    public class QLThumbnailGeneratorResult
    {
        public QLThumbnailGeneratorResult(QLThumbnailRepresentation arg1, QLThumbnailRepresentationType arg2)
        {
            Arg1 = arg1;
            Arg2 = arg2;
        }

        public QLThumbnailRepresentation Arg1 { get; set; }

        public QLThumbnailRepresentationType Arg2 { get; set; }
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
