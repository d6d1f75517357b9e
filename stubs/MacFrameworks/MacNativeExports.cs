// Stand-in for the C functions of Apple's frameworks reached by P/Invoke (Core Graphics events, Core
// Foundation, HIServices accessibility, Carbon text input sources, IOKit registry and power assertions).
// A library path under /System/Library/Frameworks/ resolves to native/macstub.c's library, whose entry
// points call the functions here.
namespace MacFrameworks
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.Loader;

    using CoreFoundation;

    using CoreGraphics;

    using Foundation;

    /// <summary>
    /// Answers the framework C calls that the native library forwards here: on the first load of a
    /// framework path, every export is handed to that library by slot number, and objects cross the
    /// boundary as MacHandles handles that each function turns back into its object, with effects
    /// on the OS written to MacHost's record.
    /// </summary>
    public static unsafe class MacNativeExports
    {
        private const Int32 AXErrorSuccess = 0;
        private const Int32 AXErrorFailure = -25200;
        private const Int32 AXErrorAttributeUnsupported = -25205;
        private const Int32 AXErrorActionUnsupported = -25206;
        private const Int32 AXErrorInvalidUIElement = -25202;
        private const Int32 AXErrorNoValue = -25212;
        private const Int32 AXErrorAPIDisabled = -25211;

        // Type ids as the macOS layer tells values apart (AXFeatures.GetType).
        private const Int32 TypeIdNumber = 5;
        private const Int32 TypeIdArray = 3;
        private const Int32 TypeIdElement = 29;
        private const Int32 TypeIdValue = 30;

        private static IntPtr _library;

        private sealed class AXValueBox
        {
            public Int32 Type;

            public Byte[] Bytes;
        }

        private sealed class InputSource
        {
        }

        [ModuleInitializer]
        internal static void Initialize()
        {
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += OnResolvingUnmanagedDll;

            // The user's home as macOS lays it out: the per-user LaunchAgents folder exists.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "LaunchAgents"));
        }

        private static IntPtr OnResolvingUnmanagedDll(Assembly assembly, String name)
        {
            if (!name.StartsWith("/System/Library/Frameworks/", StringComparison.Ordinal))
            {
                return IntPtr.Zero;
            }

            lock (typeof(MacNativeExports))
            {
                if (_library == IntPtr.Zero)
                {
                    var path = Path.Combine(Path.GetDirectoryName(typeof(MacNativeExports).Assembly.Location), "libmacstub.so");
                    var library = NativeLibrary.Load(path);
                    Register(library);
                    _library = library;
                }

                return _library;
            }
        }

        private static void Register(IntPtr library)
        {
            var set = (delegate* unmanaged<Int32, IntPtr, void>)NativeLibrary.GetExport(library, "macstub_set");
            set(0, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr>)&CGEventCreate);
            set(1, (IntPtr)(delegate* unmanaged<IntPtr, NativePoint>)&CGEventGetLocation);
            set(2, (IntPtr)(delegate* unmanaged<IntPtr, UInt32, NativePoint, UInt32, IntPtr>)&CGEventCreateMouseEvent);
            set(3, (IntPtr)(delegate* unmanaged<UInt32, IntPtr, void>)&CGEventPost);
            set(4, (IntPtr)(delegate* unmanaged<IntPtr, void>)&CFRelease);
            set(5, (IntPtr)(delegate* unmanaged<IntPtr, UInt32, void>)&CGEventSetType);
            set(6, (IntPtr)(delegate* unmanaged<IntPtr, UInt32, Int64, void>)&CGEventSetIntegerValueField);
            set(7, (IntPtr)(delegate* unmanaged<IntPtr, UInt32, UInt32, Int32, IntPtr>)&CGEventCreateScrollWheelEvent);
            set(8, (IntPtr)(delegate* unmanaged<IntPtr, Int64, void>)&CGEventSetFlags);
            set(9, (IntPtr)(delegate* unmanaged<IntPtr, UInt16, Int32, IntPtr>)&CGEventCreateKeyboardEvent);
            set(11, (IntPtr)(delegate* unmanaged<Int32>)&AXAPIEnabled);
            set(12, (IntPtr)(delegate* unmanaged<Int32>)&AXIsProcessTrusted);
            set(13, (IntPtr)(delegate* unmanaged<Int32, IntPtr>)&AXUIElementCreateApplication);
            set(14, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, IntPtr*, Int32>)&AXUIElementCopyAttributeValue);
            set(15, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr*, Int32>)&AXUIElementCopyActionNames);
            set(16, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, Int32, Int32, IntPtr*, Int32>)&AXUIElementCopyAttributeValues);
            set(17, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr*, Int32>)&AXUIElementCopyAttributeNames);
            set(18, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, Int32>)&AXUIElementPerformAction);
            set(19, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, IntPtr, Int32>)&AXUIElementSetAttributeValue);
            set(20, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, Int32*, Int32>)&AXUIElementIsAttributeSettable);
            set(21, (IntPtr)(delegate* unmanaged<Int32, IntPtr, IntPtr>)&AXValueCreate);
            set(22, (IntPtr)(delegate* unmanaged<IntPtr, Int32, IntPtr, IntPtr>)&AXValueGetValue);
            set(23, (IntPtr)(delegate* unmanaged<IntPtr, Int32, IntPtr>)&CFArrayGetValueAtIndex);
            set(24, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr>)&AXValueGetType);
            set(25, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr>)&CFGetTypeID);
            set(26, (IntPtr)(delegate* unmanaged<IntPtr>)&TISCopyCurrentKeyboardInputSource);
            set(27, (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, IntPtr>)&TISGetInputSourceProperty);
            set(28, (IntPtr)(delegate* unmanaged<IntPtr, Byte*, Int32, IntPtr>)&CFStringCreateWithCString);
            set(29, (IntPtr)(delegate* unmanaged<UInt32, Byte*, UInt32>)&IORegistryEntryFromPath);
            set(30, (IntPtr)(delegate* unmanaged<UInt32, IntPtr, IntPtr, UInt32, IntPtr>)&IORegistryEntryCreateCFProperty);
            set(31, (IntPtr)(delegate* unmanaged<IntPtr, Int32, UInt32*, Int32>)&IOPMAssertionDeclareUserActivity);
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NativePoint
        {
            public Double X;

            public Double Y;
        }

        private static String StringOf(IntPtr handle) => NSString.FromHandle(handle);

        // Core Graphics events

        [UnmanagedCallersOnly]
        private static IntPtr CGEventCreate(IntPtr source) => new CGEvent(CGEventType.Null).Handle;

        [UnmanagedCallersOnly]
        private static NativePoint CGEventGetLocation(IntPtr eventRef)
        {
            var evt = MacHandles.Get<CGEvent>(eventRef);
            return new NativePoint { X = evt?.X ?? MacHost.MouseX, Y = evt?.Y ?? MacHost.MouseY };
        }

        [UnmanagedCallersOnly]
        private static IntPtr CGEventCreateMouseEvent(IntPtr source, UInt32 type, NativePoint point, UInt32 button)
            => new CGEvent((CGEventType)type, point.X, point.Y, (CGMouseButton)button).Handle;

        [UnmanagedCallersOnly]
        private static void CGEventPost(UInt32 tap, IntPtr eventRef) => MacHandles.Get<CGEvent>(eventRef)?.Post((CGEventTapLocation)tap);

        /// <summary>
        /// Empty here, unlike Core Foundation, where CFRelease drops a retain count and frees the
        /// object at zero; MacHandles keeps every object it has handed out.
        /// </summary>
        [UnmanagedCallersOnly]
        private static void CFRelease(IntPtr cf)
        {
        }

        [UnmanagedCallersOnly]
        private static void CGEventSetType(IntPtr eventRef, UInt32 type)
        {
            var evt = MacHandles.Get<CGEvent>(eventRef);
            if (evt != null)
            {
                evt.Type = (CGEventType)type;
            }
        }

        /// <summary>
        /// Only the click-state and key-code fields are kept and any other field is dropped, unlike
        /// Core Graphics, which sets whichever field is given.
        /// </summary>
        [UnmanagedCallersOnly]
        private static void CGEventSetIntegerValueField(IntPtr eventRef, UInt32 field, Int64 value)
        {
            var evt = MacHandles.Get<CGEvent>(eventRef);
            if (evt != null && field == (UInt32)CGEventField.MouseEventClickState)
            {
                evt.ClickState = value;
            }
            else if (evt != null && field == (UInt32)CGEventField.KeyboardEventKeycode)
            {
                evt.KeyCode = (UInt16)value;
            }
        }

        /// <summary>
        /// The units and wheelCount arguments are ignored and wheel1 is always kept as lines,
        /// unlike Core Graphics, where the units choose pixels or lines.
        /// </summary>
        [UnmanagedCallersOnly]
        private static IntPtr CGEventCreateScrollWheelEvent(IntPtr source, UInt32 units, UInt32 wheelCount, Int32 wheel1)
            => new CGEvent(CGEventType.ScrollWheel) { ScrollLines = wheel1 }.Handle;

        [UnmanagedCallersOnly]
        private static void CGEventSetFlags(IntPtr eventRef, Int64 flags)
        {
            var evt = MacHandles.Get<CGEvent>(eventRef);
            if (evt != null)
            {
                evt.Flags = (CGEventFlags)(UInt64)flags;
            }
        }

        [UnmanagedCallersOnly]
        private static IntPtr CGEventCreateKeyboardEvent(IntPtr source, UInt16 key, Int32 keyDown) => new CGEvent(null, key, keyDown != 0).Handle;

        // Accessibility

        [UnmanagedCallersOnly]
        private static Int32 AXAPIEnabled() => 1;

        [UnmanagedCallersOnly]
        private static Int32 AXIsProcessTrusted() => MacHost.AccessibilityTrusted ? 1 : 0;

        [UnmanagedCallersOnly]
        private static IntPtr AXUIElementCreateApplication(Int32 pid)
        {
            var application = MacAccessibility.GetApplication(pid);
            return application == null ? MacHandles.GetHandle(new AXElement("AXApplication")) : MacHandles.GetHandle(application);
        }

        private static IntPtr ToHandle(Object value)
        {
            switch (value)
            {
                case null:
                    return IntPtr.Zero;
                case String s:
                    return new CFString(s).Handle;
                case Boolean b:
                    return new NSNumber(b).Handle;
                case Int32 i:
                    return new NSNumber(i).Handle;
                case Double d:
                    return new NSNumber(d).Handle;
                case AXElement[] elements:
                    return new NSArray(elements.Select(e => new NSObject { Handle = MacHandles.GetHandle(e) }).ToArray()).Handle;
                default:
                    return MacHandles.GetHandle(value);
            }
        }

        [UnmanagedCallersOnly]
        private static Int32 AXUIElementCopyAttributeValue(IntPtr element, IntPtr attribute, IntPtr* value)
        {
            if (!MacHost.AccessibilityTrusted)
            {
                return AXErrorAPIDisabled;
            }

            var ax = MacHandles.Get<AXElement>(element);
            if (ax == null)
            {
                return AXErrorInvalidUIElement;
            }

            var attributeValue = ax.Get(StringOf(attribute));
            if (attributeValue == null)
            {
                return AXErrorNoValue;
            }

            *value = ToHandle(attributeValue);
            return AXErrorSuccess;
        }

        [UnmanagedCallersOnly]
        private static Int32 AXUIElementCopyActionNames(IntPtr element, IntPtr* names)
        {
            if (!MacHost.AccessibilityTrusted)
            {
                return AXErrorAPIDisabled;
            }

            var ax = MacHandles.Get<AXElement>(element);
            if (ax == null)
            {
                return AXErrorInvalidUIElement;
            }

            *names = new NSArray(ax.Actions.Select(a => (NSObject)new NSString(a)).ToArray()).Handle;
            return AXErrorSuccess;
        }

        [UnmanagedCallersOnly]
        private static Int32 AXUIElementCopyAttributeValues(IntPtr element, IntPtr attribute, Int32 index, Int32 maxValues, IntPtr* values)
        {
            if (!MacHost.AccessibilityTrusted)
            {
                return AXErrorAPIDisabled;
            }

            var ax = MacHandles.Get<AXElement>(element);
            if (ax?.Get(StringOf(attribute)) is not AXElement[] elements)
            {
                return ax == null ? AXErrorInvalidUIElement : AXErrorAttributeUnsupported;
            }

            *values = ToHandle(elements.Skip(index).Take(maxValues).ToArray());
            return AXErrorSuccess;
        }

        [UnmanagedCallersOnly]
        private static Int32 AXUIElementCopyAttributeNames(IntPtr element, IntPtr* names)
        {
            if (!MacHost.AccessibilityTrusted)
            {
                return AXErrorAPIDisabled;
            }

            var ax = MacHandles.Get<AXElement>(element);
            if (ax == null)
            {
                return AXErrorInvalidUIElement;
            }

            *names = new NSArray(ax.AttributeNames.Select(a => (NSObject)new NSString(a)).ToArray()).Handle;
            return AXErrorSuccess;
        }

        /// <summary>
        /// Unlike the accessibility API, the action is not carried out: a listed action is only
        /// written to MacHost's record.
        /// </summary>
        [UnmanagedCallersOnly]
        private static Int32 AXUIElementPerformAction(IntPtr element, IntPtr action)
        {
            if (!MacHost.AccessibilityTrusted)
            {
                return AXErrorAPIDisabled;
            }

            var ax = MacHandles.Get<AXElement>(element);
            var name = StringOf(action);
            if (ax == null || !ax.Actions.Contains(name))
            {
                return ax == null ? AXErrorInvalidUIElement : AXErrorActionUnsupported;
            }

            MacHost.Record("AXUIElementPerformAction", $"{ax} {name}");
            return AXErrorSuccess;
        }

        [UnmanagedCallersOnly]
        private static Int32 AXUIElementSetAttributeValue(IntPtr element, IntPtr attribute, IntPtr value)
        {
            if (!MacHost.AccessibilityTrusted)
            {
                return AXErrorAPIDisabled;
            }

            var ax = MacHandles.Get<AXElement>(element);
            var name = StringOf(attribute);
            if (ax == null || !ax.IsSettable(name))
            {
                return ax == null ? AXErrorInvalidUIElement : AXErrorFailure;
            }

            var newValue = MacHandles.Get(value) is NSNumber number ? (Object)number.BoolValue : StringOf(value);
            ax.Set(name, newValue);
            MacHost.Record("AXUIElementSetAttributeValue", $"{ax} {name}={newValue}");
            return AXErrorSuccess;
        }

        [UnmanagedCallersOnly]
        private static Int32 AXUIElementIsAttributeSettable(IntPtr element, IntPtr attribute, Int32* settable)
        {
            if (!MacHost.AccessibilityTrusted)
            {
                return AXErrorAPIDisabled;
            }

            var ax = MacHandles.Get<AXElement>(element);
            if (ax == null)
            {
                return AXErrorInvalidUIElement;
            }

            *settable = ax.IsSettable(StringOf(attribute)) ? 1 : 0;
            return AXErrorSuccess;
        }

        [UnmanagedCallersOnly]
        private static IntPtr AXValueCreate(Int32 type, IntPtr value)
        {
            // 1 CGPoint, 2 CGSize, 3 CGRect (doubles); a Boolean otherwise.
            var size = type == 1 || type == 2 ? 16 : type == 3 ? 32 : 4;
            // Any type other than 1 to 3 copies 4 bytes, so a type 4 value, a CFRange of two
            // CFIndex values in Apple's AXValue API, keeps only its first 4 bytes here.
            var bytes = new Byte[size];
            Marshal.Copy(value, bytes, 0, size);
            return MacHandles.GetHandle(new AXValueBox { Type = type, Bytes = bytes });
        }

        [UnmanagedCallersOnly]
        private static IntPtr AXValueGetValue(IntPtr value, Int32 type, IntPtr output)
        {
            var box = MacHandles.Get<AXValueBox>(value);
            if (box == null || box.Type != type)
            {
                return IntPtr.Zero;
            }

            Marshal.Copy(box.Bytes, 0, output, box.Bytes.Length);
            return new IntPtr(1);
        }

        [UnmanagedCallersOnly]
        private static IntPtr CFArrayGetValueAtIndex(IntPtr array, Int32 index)
        {
            var items = NSArray.ArrayFromHandle<NSObject>(array);
            return items == null || index < 0 || index >= items.Length ? IntPtr.Zero : (IntPtr)items[index].Handle;
        }

        [UnmanagedCallersOnly]
        private static IntPtr AXValueGetType(IntPtr value) => new IntPtr(MacHandles.Get<AXValueBox>(value)?.Type ?? 0);

        [UnmanagedCallersOnly]
        private static IntPtr CFGetTypeID(IntPtr cf)
        {
            switch (MacHandles.Get(cf))
            {
                case CFString _:
                case NSString _:
                    return new IntPtr(CFString.TypeId);
                case NSNumber _:
                    return new IntPtr(TypeIdNumber);
                case NSArray _:
                    return new IntPtr(TypeIdArray);
                case AXElement _:
                    return new IntPtr(TypeIdElement);
                case AXValueBox _:
                    return new IntPtr(TypeIdValue);
                default:
                    return IntPtr.Zero;
            }
        }

        // Carbon text input sources

        [UnmanagedCallersOnly]
        private static IntPtr TISCopyCurrentKeyboardInputSource() => MacHandles.GetHandle(new InputSource());

        /// <summary>
        /// Only the localized-name key answers and any other key gives zero, where Carbon's text
        /// input sources return the property asked for.
        /// </summary>
        [UnmanagedCallersOnly]
        private static IntPtr TISGetInputSourceProperty(IntPtr source, IntPtr key)
            => StringOf(key) == "TISPropertyLocalizedName" ? new CFString(MacHost.KeyboardInputSourceName).Handle : IntPtr.Zero;

        /// <summary>
        /// The encoding argument is ignored and the bytes are always read as UTF-8, unlike Core
        /// Foundation, which decodes them in the encoding given.
        /// </summary>
        [UnmanagedCallersOnly]
        private static IntPtr CFStringCreateWithCString(IntPtr allocator, Byte* value, Int32 encoding)
            => new CFString(Marshal.PtrToStringUTF8((IntPtr)value)).Handle;

        // IOKit

        private static readonly List<String> _registryPaths = new List<String>();

        /// <summary>
        /// Every path succeeds with a new entry number counting up from 1, where IOKit gives zero
        /// for a path that names no registry entry.
        /// </summary>
        [UnmanagedCallersOnly]
        private static UInt32 IORegistryEntryFromPath(UInt32 mainPort, Byte* path)
        {
            lock (_registryPaths)
            {
                _registryPaths.Add(Marshal.PtrToStringUTF8((IntPtr)path));
                return (UInt32)_registryPaths.Count;
            }
        }

        /// <summary>
        /// The entry argument is ignored, so every entry answers these two keys with the same
        /// values, unlike IOKit, which reads the property of the entry given.
        /// </summary>
        [UnmanagedCallersOnly]
        private static IntPtr IORegistryEntryCreateCFProperty(UInt32 entry, IntPtr key, IntPtr allocator, UInt32 options)
        {
            switch (StringOf(key))
            {
                case "system-id":
                    return new NSString(MacHost.SystemId).Handle;
                case "IOPlatformSerialNumber":
                    return new CFString(MacHost.HostSerialNumber).Handle;
                default:
                    return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Only recorded: no assertion is made and the id is always 1 with a result of success,
        /// where IOKit creates an assertion with its own id.
        /// </summary>
        [UnmanagedCallersOnly]
        private static Int32 IOPMAssertionDeclareUserActivity(IntPtr name, Int32 type, UInt32* assertionId)
        {
            MacHost.Record("IOPMAssertionDeclareUserActivity", StringOf(name));
            *assertionId = 1;
            return 0;
        }
    }
}
