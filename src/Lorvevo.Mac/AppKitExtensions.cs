/*
 * AppKit helpers of the Mac screens, called as extensions. (They cannot be a part of the core's
 * Lorvevo.Utils: a partial class does not span the core library and this program.)
 */
using AppKit;
using CoreImage;
using Foundation;

namespace Lorvevo.Mac
{
	public static class AppKitExtensions
	{
		/// <summary>
		/// Redraws the field's current text with the given line spacing, a fixed line height and
		/// alignment, keeping its font and colour; call it again after the text changes.
		/// </summary>
		public static void SetLineSpacing(this NSTextField field, nfloat lineSpacing, nfloat lineHeight, NSTextAlignment alignment)
		{
			var style = new NSMutableParagraphStyle
			{
				LineSpacing = lineSpacing,
				MinimumLineHeight = lineHeight,
				MaximumLineHeight = lineHeight,
				Alignment = alignment
			};
			field.AttributedStringValue = new NSAttributedString(field.StringValue ?? string.Empty, new NSStringAttributes
			{
				ParagraphStyle = style,
				Font = field.Font,
				ForegroundColor = field.TextColor
			});
		}

		/// <summary>
		/// Draws the spinner in the given colour instead of the system's grey.
		/// </summary>
		public static void SetCustomColor(this NSProgressIndicator indicator, NSColor color)
		{
			indicator.ContentFilters = new CIFilter[] { new CIColorMonochrome { Color = CIColor.FromCGColor(color.CGColor), Intensity = 1f } };
		}
	}
}
