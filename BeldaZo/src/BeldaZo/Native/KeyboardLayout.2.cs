using System;
using System.Runtime.InteropServices;

using CoreFoundation;
using Foundation;
using Zalbevan;

namespace BeldaZo.Native
{
    /// <summary>
    /// Keeps the identifier of the active keyboard input source, refreshed whenever the system
    /// posts a layout-change notification.
    /// </summary>
    public static class KeyboardLayout
    {
        #region Private Fields

        private const String CarbonDll = "/System/Library/Frameworks/Carbon.framework/Carbon";

        private const String CoreFoundationDll = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        private const Int32 CFStringEncodingUTF8 = 0x08000100;

        /// <summary>
        /// Property key passed to TISGetInputSourceProperty; created once for the process lifetime
        /// and never released.
        /// </summary>
        private static readonly IntPtr TISPropertyInputSourceID = CFStringCreateWithCString(IntPtr.Zero, global::d.eb(38488), global::e.ef(12));

        private static readonly NSObject NSObserver;

        private static readonly NSString LayoutChangedNotificationName = new NSString(global::d.eb(38108));

        /// <summary>
        /// Assigned in the static constructor before the observer is registered, so the
        /// notification handler never finds it null.
        /// </summary>
        private static readonly Object LayoutLock;

        private static String CurrentLayout = global::d.eb(37931);

        #endregion

        #region Methods

        public static String CurrentKeyboardLayout
        {
            get
            {
                // Reads and writes share the lock held during refresh, so readers never see a
                // half-finished update.
                lock(LayoutLock) { return CurrentLayout; }
            }
            set
            {
                lock(LayoutLock) { CurrentLayout = value; }
            }
        }

        [DllImport(CarbonDll, EntryPoint = "TISCopyCurrentKeyboardInputSource")]
        private static extern IntPtr TISCopyCurrentKeyboardInputSource();

        [DllImport(CarbonDll, EntryPoint = "TISGetInputSourceProperty")]
        private static extern IntPtr TISGetInputSourceProperty(IntPtr inputSource, IntPtr propertyKey);

        [DllImport(CoreFoundationDll, EntryPoint = "CFStringCreateWithCString")]
        private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] String cString, Int32 encoding);

        [DllImport(CoreFoundationDll, EntryPoint = "CFStringGetCStringPtr")]
        private static extern IntPtr CFStringGetCStringPtr(IntPtr theString, Int32 encoding);

        [DllImport(CoreFoundationDll, EntryPoint = "CFStringGetCString")]
        private static extern Boolean CFStringGetCString(IntPtr theString, [Out] Byte[] buffer, Int32 bufferSize, Int32 encoding);

        [DllImport(CoreFoundationDll, EntryPoint = "CFRelease")]
        private static extern void CFRelease(IntPtr cf);

        static KeyboardLayout()
        {
            // Must come before AddObserver and UpdateCurrentKeyboardLayout, which both depend on
            // the lock.
            LayoutLock = new Object();
            try
            {
                // Held in a static field so the registration stays alive for the life of the
                // process.
                NSObserver = NSDistributedNotificationCenter.DefaultCenter.AddObserver(LayoutChangedNotificationName, OnLayoutChanged);
                UpdateCurrentKeyboardLayout();
            }
            catch (Exception exception)
            {
                Tracer.Error(global::d.eb(37940), exception);
            }
        }

        private static void OnLayoutChanged(NSNotification notification)
        {
            Tracer.Trace(global::d.eb(37461));

            UpdateCurrentKeyboardLayout();

            Tracer.Trace(global::d.eb(37240) + KeyboardLayout.CurrentKeyboardLayout + global::d.eb(37215));
        }

        /// <summary>
        /// On any failed lookup or empty identifier, the previous value stays in place instead of
        /// being cleared.
        /// </summary>
        private static void UpdateCurrentKeyboardLayout()
        {
            lock(KeyboardLayout.LayoutLock)
            {
                try
                {
                    var inputSource = IntPtr.Zero;
                    try
                    {
                        String layout;
                        // Follows the Copy rule, so the caller owns this reference and must
                        // release it.
                        inputSource = TISCopyCurrentKeyboardInputSource();
                        if(inputSource == IntPtr.Zero)
                        {
                            Tracer.Warning(global::d.eb(37175));
                            return;
                        }

                        // Follows the Get rule, so the returned string is not owned and is not
                        // released here.
                        var layoutPtr = TISGetInputSourceProperty(inputSource, TISPropertyInputSourceID);
                        if(layoutPtr == IntPtr.Zero)
                        {
                            Tracer.Warning(global::d.eb(37175));
                            return;
                        }

                        layout = CoreFoundation.CFString.FromHandle(new ObjCRuntime.NativeHandle(layoutPtr));
                        if(layout.IsNullOrEmpty())
                        {
                            Tracer.Warning(global::d.eb(37175));
                            return;
                        }

                        // Written straight to the field because this method already holds
                        // LayoutLock.
                        CurrentLayout = layout;
                        Tracer.Trace(layout);
                    }
                    finally
                    {
                        // Releases the copied input source on every exit path, including the early
                        // returns.
                        if(inputSource != IntPtr.Zero)
                            CFRelease(inputSource);
                    }
                }
                catch (Exception exception)
                {
                    Tracer.Warning(global::d.eb(40453), exception);
                }
            }
        }

        #endregion
    }
}
