/*
 * SystemFeatures passes brightness-key and AppleScript requests on to a NativeMethodsMac that it
 * builds from the given INativeGui. DisposablePointer holds one CoreFoundation reference and calls
 * CFRelease on it when the pointer is replaced, released, disposed or finalized.
 */
namespace NativeMac.Native
{
    using System;
    using System.Runtime.InteropServices;
    using Zalbevan;
    using BeldaZo.Native;

    public class SystemFeatures
    {
        private readonly NativeMethodsMac _nativeMethods;

        public SystemFeatures(INativeGui nativeGui)
        {
            this._nativeMethods = new NativeMethodsMac(nativeGui);
        }

        public void BrightnessDown()
        {
            this._nativeMethods.SendMultimediaKey(NativeMethodsMac.NX_KEYTYPE.NX_KEYTYPE_BRIGHTNESS_DOWN);
        }

        public void BrightnessUp()
        {
            this._nativeMethods.SendMultimediaKey(NativeMethodsMac.NX_KEYTYPE.NX_KEYTYPE_BRIGHTNESS_UP);
        }

        [Obsolete]
        public void RunAppleScript(String script)
        {
            this._nativeMethods.RunAppleScript(script);
        }
    }

    /// <summary>
    /// A wrapper holds one reference at a time. Any value given to it, through the constructor or
    /// Ptr, must already be owned by the caller, since it will later be passed to CFRelease.
    /// </summary>
    public class DisposablePointer : IDisposable
    {
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
        public static extern void CFRelease(IntPtr cf);

        public IntPtr Ptr
        {
            get => this._ptr;
            set
            {
                // The old reference is released before the new one is stored. Assigning the same
                // pointer again therefore releases it and then keeps a pointer that is no longer
                // owned.
                this.Release();
                this._ptr = value;
            }
        }

        private IntPtr _ptr;
        private bool _disposedValue;

        public DisposablePointer()
        {
            this._ptr = IntPtr.Zero;
        }

        public DisposablePointer(IntPtr ptr)
        {
            this._ptr = ptr;
        }

        public void Release()
        {
            if (this._ptr != IntPtr.Zero)
            {
                CFRelease(this._ptr);
                // Resetting _ptr to zero after CFRelease means later Release, Dispose or finalizer
                // calls skip the release.
                this._ptr = IntPtr.Zero;
            }
        }

        protected virtual void Dispose(Boolean disposing)
        {
            if (!this._disposedValue)
            {
                // Release runs whether or not disposing is true, because the handle is unmanaged
                // and the finalizer must free it too.
                this.Release();
                this._disposedValue = true;
            }
        }

        /// <summary>
        /// The finalizer catches wrappers that are never disposed; Dispose suppresses it once the
        /// reference has been freed.
        /// </summary>
        ~DisposablePointer()
        {
            this.Dispose(disposing: false);
        }

        public void Dispose()
        {
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
