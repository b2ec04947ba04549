/*
 * Holds the app's named colours, built from 0–255 device RGB components. Most entries are aliases
 * for a few base colours, so changing MarineColor also changes the primary button background and
 * the secondary button border. Every `=>` entry builds a new NSColor on each read.
 */
using AppKit;

namespace Lorvevo.Mac
{
    public static class LorvevoColors
    {
        public static NSColor MarineColor => NSColor.FromDeviceRgb(27, 18, 53);
        public static NSColor Marine900Color => NSColor.FromDeviceRgb(11, 8, 22);
        public static NSColor Ivoire50Color => NSColor.FromDeviceRgb(254, 254, 253);
        public static NSColor LavenderColor => NSColor.FromDeviceRgb(92, 111, 187);
        public static NSColor SoftGreyColor => NSColor.FromDeviceRgb(236, 236, 236);
        /// <summary>
        /// The OK state reuses the lavender accent rather than a colour of its own.
        /// </summary>
        public static NSColor OkColor => LavenderColor;
        public static NSColor ErrorColor => NSColor.FromDeviceRgb(177, 6, 9);
        public static NSColor HighlightButtonColor => NSColor.FromDeviceRgb(246, 246, 246);
        public static NSColor DarkHighlightButtonColor => NSColor.FromDeviceRgba(236, 236, 236, .25f);
        public static NSColor DarkerHighlightButtonColor => NSColor.FromDeviceRgba(0, 0, 0, 30);
        /// <summary>
        /// This repeats MarineColor's values instead of referring to it, so changing one does not
        /// change the other.
        /// </summary>
        public static NSColor DarkTextColor => NSColor.FromDeviceRgb(27, 18, 53);
        public static NSColor PlaceholderTextColor => NSColor.FromDeviceRgb(125, 125, 125);
        public static NSColor GrayLineColor => NSColor.FromDeviceRgb(176, 176, 176);

        public static NSColor PrimaryButtonBackgroundColor => MarineColor;
        public static NSColor PrimaryButtonHoverBackgroundColor => Marine900Color;
        /// <summary>
        /// This has the same components as GrayLineColor but is written out separately.
        /// </summary>
        public static NSColor PrimaryButtonDisabledColor => NSColor.FromDeviceRgb(176, 176, 176);
        public static NSColor PrimaryButtonForegroundColor => Ivoire50Color;

        public static NSColor SecondaryButtonBackgroundColor => NSColor.Clear;
        public static NSColor SecondaryButtonBorderColor => MarineColor;
        /// <summary>
        /// Unlike its neighbours, this is a static field. It is assigned once, when the class is
        /// first used, keeps that one instance and can be reassigned.
        /// </summary>
        public static NSColor SecondaryButtonForegroundColor = MarineColor;
        public static NSColor SecondaryButtonHoverColor => NSColor.FromDeviceRgb(243, 243, 245);
        public static NSColor SecondaryButtonDisabledBackgroundColor => NSColor.FromDeviceRgba(254, 254, 253, .2f);
        public static NSColor SecondaryButtonDisabledBorderColor => SoftGreyColor;
        public static NSColor SecondaryButtonDisabledForegroundColor => SoftGreyColor;

        public static NSColor TextButtonForegroundColor => LavenderColor;

    }
}
