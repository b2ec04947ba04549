// Stand-in for the FSEvents part of CoreServices of .NET for macOS, which cannot be had here. A stream
// watches its paths with FileSystemWatcher and, like FSEvents, hands the changes over in batches, one
// latency after the first change, on the run loop it was scheduled on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Foundation;
using ObjCRuntime;

namespace CoreServices
{
    [Flags]
    public enum FSEventStreamCreateFlags : uint
    {
        FileEvents = 0x10,
    }

    public struct FSEvent
    {
        public string Path { get; internal set; }
    }

    public sealed class FSEventStreamEventsArgs : EventArgs
    {
        internal FSEventStreamEventsArgs(FSEvent[] events)
        {
            Events = events;
        }

        public FSEvent[] Events { get; }
    }

    public delegate void FSEventStreamEventsHandler(object sender, FSEventStreamEventsArgs args);

    public class FSEventStream : NativeObject
    {
        private readonly string[] _paths;
        private readonly TimeSpan _latency;
        private readonly FSEventStreamCreateFlags _flags;
        private readonly List<string> _changed = new List<string>();
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        private NSRunLoop _runLoop;
        private Timer _timer;

        public FSEventStream(string[] pathsToWatch, TimeSpan latency, FSEventStreamCreateFlags flags)
        {
            _paths = pathsToWatch;
            _latency = latency;
            _flags = flags;
        }

        public event FSEventStreamEventsHandler Events;

        public void ScheduleWithRunLoop(NSRunLoop runLoop) => _runLoop = runLoop;

        public bool Start()
        {
            if (_runLoop == null || _watchers.Count > 0)
            {
                return false;
            }
            foreach (var path in _paths.Where(Directory.Exists))
            {
                var watcher = new FileSystemWatcher(path) { IncludeSubdirectories = true };
                watcher.Created += (_, e) => Changed(e.FullPath);
                watcher.Changed += (_, e) => Changed(e.FullPath);
                watcher.Deleted += (_, e) => Changed(e.FullPath);
                watcher.Renamed += (_, e) =>
                {
                    Changed(e.OldFullPath);
                    Changed(e.FullPath);
                };
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            return _watchers.Count > 0;
        }

        public void Stop()
        {
            lock (_changed)
            {
                _watchers.ForEach(w => w.Dispose());
                _watchers.Clear();
                _timer?.Dispose();
                _timer = null;
                _changed.Clear();
            }
        }

        protected override void Dispose(bool disposing)
        {
            Stop();
            base.Dispose(disposing);
        }

        private void Changed(string path)
        {
            lock (_changed)
            {
                if (_watchers.Count == 0)
                {
                    return;
                }
                _changed.Add(_flags.HasFlag(FSEventStreamCreateFlags.FileEvents) ? path : Path.GetDirectoryName(path));
                _timer ??= new Timer(_ => Deliver(), null, _latency, Timeout.InfiniteTimeSpan);
            }
        }

        private void Deliver()
        {
            FSEvent[] events;
            lock (_changed)
            {
                events = _changed.Distinct().Select(p => new FSEvent { Path = p }).ToArray();
                _changed.Clear();
                _timer?.Dispose();
                _timer = null;
            }
            if (events.Length > 0)
            {
                var args = new FSEventStreamEventsArgs(events);
                if (_runLoop == NSRunLoop.Main)
                {
                    MainQueue.Post(() => Events?.Invoke(this, args));
                }
                else
                {
                    // When the stream is not scheduled on the main run loop, the handlers run on
                    // the timer's thread-pool thread, unlike FSEvents, which calls back on the run
                    // loop the stream was scheduled on.
                    Events?.Invoke(this, args);
                }
            }
        }
    }
}
