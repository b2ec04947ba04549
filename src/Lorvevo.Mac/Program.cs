/*
 * Entry point of the macOS app. It initialises AppKit and then hands control to
 * NSApplication.Main, which runs the Cocoa event loop until the app quits.
 */
using AppKit;
using Lorvevo.Mac;

namespace Lorvevo.Mac
{
    internal static class MainClass
    {
        #region Methods

        static void Main(string[] args)
        {
            // Init must come before any other AppKit call, including Main.
            NSApplication.Init();

            NSApplication.Main(args);
        }

        #endregion
    }
}
