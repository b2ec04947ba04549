// Stand-in for ObjCRuntime of .NET for macOS, which cannot be had here. There is no Objective-C runtime
// behind it: a handle is a number the stand-in hands out to each object it makes.
using System;
using System.Threading;

namespace ObjCRuntime
{
    public interface INativeObject
    {
        NativeHandle Handle { get; }
    }

    public readonly struct NativeHandle : IEquatable<NativeHandle>
    {
        private static long _last;
        private readonly IntPtr _handle;

        public NativeHandle(IntPtr handle)
        {
            _handle = handle;
        }

        public static NativeHandle Zero => default;

        public IntPtr Handle => _handle;

        internal static NativeHandle Allocate() => new NativeHandle((IntPtr)Interlocked.Increment(ref _last));

        public static bool operator ==(NativeHandle left, NativeHandle right) => left._handle == right._handle;

        public static bool operator !=(NativeHandle left, NativeHandle right) => left._handle != right._handle;

        public bool Equals(NativeHandle other) => _handle == other._handle;

        public override bool Equals(object obj) => obj is NativeHandle other && Equals(other);

        public override int GetHashCode() => _handle.GetHashCode();
    }

    public abstract class NativeObject : INativeObject, IDisposable
    {
        protected NativeObject()
        {
            Handle = NativeHandle.Allocate();
        }

        public NativeHandle Handle { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Handle = NativeHandle.Zero;
        }
    }
}
