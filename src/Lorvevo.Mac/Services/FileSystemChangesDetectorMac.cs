/*
 * Watches folders with macOS FSEvents streams and raises ChangesDetected once per batch of file
 * events that holds at least one path outside the ignored path that is not a .DS_Store file.
 * StartDetectingForFolder returns the stream as an opaque object, which the caller must pass back
 * to StopDetectingForFolder to stop, unhook and dispose it. All streams share the one ignore path
 * given at construction. Failures are logged to analytics instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using AppKit;
using CoreServices;
using Foundation;
using Lorvevo.Services;

namespace Lorvevo.Mac.Services
{
    public class FileSystemChangesDetectorMac : IFileSystemChangesDetector
    {
        /// <summary>
        /// Matched as a substring of each event path, so files anywhere below this path are dropped
        /// too.
        /// </summary>
        private string _pathToIgnore;

        /// <summary>
        /// Event triggered when changes are detected
        /// </summary>
        public event EventHandler<string> ChangesDetected;

        public FileSystemChangesDetectorMac(string pathToIgnore)
        {
            _pathToIgnore = pathToIgnore;
        }

        /// <summary>
        /// Start to detect changes in the folder passed as parameter
        /// </summary>
        /// <param name="folderPath">The folder to watch</param>
        /// <returns></returns>
        public object StartDetectingForFolder(string folderPath)
        {
            FSEventStream eventStream = null;
            try
            {
                if (Directory.Exists(folderPath))
                {
                    // The one-second latency lets the system group a burst of changes into one
                    // callback, and FileEvents asks for events on single files rather than on
                    // whole directories.
                    eventStream = new FSEventStream(new string[] { folderPath }, TimeSpan.FromSeconds(1), FSEventStreamCreateFlags.FileEvents);
                    eventStream.Events += EventStream_Events;

                    // Scheduling on the main thread attaches the stream to the main run loop,
                    // since NSRunLoop.Current is that loop there, so events are delivered on the
                    // main thread.
                    NSRunLoop.Main.BeginInvokeOnMainThread(() =>
                    {
                        eventStream.ScheduleWithRunLoop(NSRunLoop.Current);
                        eventStream.Start();
                    });
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ChangesDetector.StartDetecting", ex);
            }
            // This is null when the folder does not exist or setup threw, and
            // StopDetectingForFolder ignores null.
            return eventStream;
        }

        /// <summary>
        /// Stop to detect changes in the folder passed as parameter
        /// </summary>
        /// <param name="watcher"></param>
        public void StopDetectingForFolder(object watcher)
        {
            try
            {
                var eventStream = watcher as FSEventStream;
                if (eventStream != null)
                {
                    eventStream.Stop();
                    eventStream.Events -= EventStream_Events;
                    eventStream.Dispose();
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ChangesDetector.StopDetecting", ex);
            }
        }

        /// <summary>
        /// Event triggered by the FSEventStream
        /// </summary>
        private void EventStream_Events(object sender, FSEventStreamEventsArgs args)
        {
            try
            {
                // Subscribers always get an empty string with the stream as sender, so they learn
                // only that something changed.
                if (args.Events.Count(x => !x.Path.Contains(_pathToIgnore) && !x.Path.Contains("/.DS_Store")) > 0)
                {
                    ChangesDetected?.Invoke(sender, "");
                }
            }
            catch (Exception ex)
            {
                AppDelegate.Analytics.LogException("ChangesDetector.Events", ex);
            }
        }
    }
}
