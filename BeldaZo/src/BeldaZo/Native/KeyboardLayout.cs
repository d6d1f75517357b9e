/*
 * Keeps a process-wide copy of the macOS keyboard layout name, read through Carbon Text Input
 * Source calls and refreshed whenever the system broadcasts a keyboard-selection change. The
 * static constructor builds the property key, registers the distributed-notification observer and
 * takes a first reading, and each later notification reruns the same update. ClassLock guards the
 * cached string, so readers of CurrentKeyboardLayout wait while an update is in progress. If a
 * step fails, the previous value stays, starting from "US".
 */
namespace BeldaZo.Native
{
    using System;
    using System.Runtime.InteropServices;

    using CoreFoundation;
    using Foundation;
    
    using Zalbevan;

    public static class KeyboardLayout
    {
        // This API is completely different from PluginApi.DeviceCapabilities.KeyboardLayout

        // For calling TIS* functions
        private const String CarbonFramework = "/System/Library/Frameworks/Carbon.framework/Carbon";

        private const String CoreFoundationFramework = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        // Property key passed to TISGetInputSourceProperty
        private static readonly IntPtr NotificationPropertyKeyboardId;

        // NSNotCenter observer in order to update layout property
        private static readonly NSObject NotificationCenterObserver;

        private static readonly NSString KeyboardSelectionDidChangeNotification = new NSString("NSTextInputContextKeyboardSelectionDidChangeNotification");

        // kCFStringEncodingUTF8
        private const Int32 CFStringEncodingUTF8 = 0x08000100;

        private static readonly Object ClassLock = new Object();

        // Current layout
        private static String _CurrentKeyboardLayout = "US";

        [DllImport(CarbonFramework)]
        private static extern IntPtr TISCopyCurrentKeyboardInputSource();

        [DllImport(CarbonFramework)]
        private static extern IntPtr TISGetInputSourceProperty(IntPtr inputSource, IntPtr propertyKey);

        [DllImport(CoreFoundationFramework)]
        private static extern IntPtr CFStringCreateWithCString(IntPtr zone, String str, Int32 encoding);

        [DllImport(CoreFoundationFramework)]
        private static extern IntPtr CFStringGetCStringPtr(IntPtr pMalloc, Int32 stringEncoding);

        [DllImport(CoreFoundationFramework)]
        private static extern Boolean CFStringGetCString(IntPtr str, [Out] Byte[] buf, Int32 bufferSize, Int32 encoding);

        [DllImport(CoreFoundationFramework)]
        private static extern void CFRelease(IntPtr cf);

        public static String CurrentKeyboardLayout 
        { 
            get
            {
                lock (ClassLock)
                {
                    return _CurrentKeyboardLayout;
                }
            }
            set
            {
                lock (ClassLock)
                {
                    _CurrentKeyboardLayout = value;
                }
            }
        }

        static KeyboardLayout()
        {
            NotificationPropertyKeyboardId = CFStringCreateWithCString(IntPtr.Zero, Constants.TISPropertyLocalizedName,
                                                                       CFStringEncodingUTF8);

            // A failure here is only logged, so type initialization still completes and
            // CurrentKeyboardLayout keeps its "US" default instead of every later access throwing.
            try
            {
                // Observer
                NotificationCenterObserver = NSDistributedNotificationCenter.DefaultCenter.AddObserver(KeyboardSelectionDidChangeNotification, OnLayoutChanged);
                UpdateCurrentKeyboardLayout();
            }
            catch (Exception ex)
            {
                Tracer.Error($"{nameof(NotificationCenterObserver)} FAILURE", ex);
            }
        }

        private static void OnLayoutChanged(NSNotification notification)
        {
            Tracer.Trace("WT#: OnLayoutChanged");
            
            // Can run on whichever thread delivers the notification; the lock inside the update
            // keeps it in order with readers of CurrentKeyboardLayout.
            UpdateCurrentKeyboardLayout();

            Tracer.Trace($"OnLayoutChanged, current layout = {CurrentKeyboardLayout}");
        }

        private static void UpdateCurrentKeyboardLayout()
        {
            // The whole native round trip runs under ClassLock, so a getter blocks until the new
            // value is stored; writing the field directly needs no second lock.
            lock(ClassLock)
            {
                IntPtr inputSource = IntPtr.Zero;
                try
                {
                    // By Core Foundation's Copy rule this returns an owned reference, which the
                    // finally block releases.
                    inputSource = TISCopyCurrentKeyboardInputSource();
                    if(inputSource == IntPtr.Zero)
                    {
                        Tracer.Warning($"{nameof(KeyboardLayout)}.{nameof(UpdateCurrentKeyboardLayout)}: inputSource");
                        return;
                    }

                    // By the Get rule the returned CFString belongs to inputSource and is not
                    // released here, so it has to be converted before the finally block releases
                    // inputSource.
                    var property = TISGetInputSourceProperty(inputSource, NotificationPropertyKeyboardId);
                    if(property == IntPtr.Zero)
                    {
                        Tracer.Warning($"{nameof(KeyboardLayout)}.{nameof(UpdateCurrentKeyboardLayout)}: property");
                        return;
                    }

                    // Use NativeMac.dll CoreFoundation-class CFString.FromHandle
                    var layout = CoreFoundation.CFString.FromHandle(property);
                    // The conversion above happens while inputSource is still held; a null or
                    // empty result leaves the cached layout unchanged.
                    if(String.IsNullOrEmpty(layout))
                    {
                        Tracer.Warning($"{nameof(KeyboardLayout)}.{nameof(UpdateCurrentKeyboardLayout)}: Could no get keyboard layout");
                        return;
                    }

                    // Reached only when every step succeeded, so a failed step never overwrites
                    // the cached name.
                    _CurrentKeyboardLayout = layout;
                    Tracer.Trace($"{layout}");
                }
                catch(Exception ex)
                {
                    // Exceptions are logged and swallowed here, so neither the static constructor
                    // nor the notification callback sees them.
                    Tracer.Warning($"{nameof(KeyboardLayout)}.{nameof(UpdateCurrentKeyboardLayout)}", ex);
                }
                finally
                {
                    // Released only when the copy succeeded; the early returns above also pass
                    // through this block.
                    if(inputSource != IntPtr.Zero)
                    {
                        CFRelease(inputSource);
                    }
                }
            }
        }
    }
}
