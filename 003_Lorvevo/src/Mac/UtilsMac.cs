/*
 * The Mac part of Lorvevo.Utils: AppKit-only helpers the screens call as Utils.X or as extensions.
 */
using AppKit;
using Foundation;

namespace Lorvevo
{
	public static partial class Utils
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
	}
}
