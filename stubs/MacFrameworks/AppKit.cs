// Stand-in for Apple's AppKit framework (.NET for macOS binding): only the types and members the macOS
// layer calls. The workspace's applications, the pasteboard, screens and windows are MacHost's; what the
// program does with them (posted events, activations, shown windows) is kept in MacHost's record.
namespace AppKit
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;

    using CoreGraphics;

    using Foundation;

    using MacFrameworks;

    /// <summary>
    /// Imitates the AppKit classes the macOS layer uses, on top of shared state. NSWorkspace keeps
    /// the running applications and the frontmost one, starting with the Finder. Its Notifications
    /// class hands each posted notification to matching observers through
    /// MacHost.BeginInvokeOnMainThread, and NSEvent does the same for global monitors. Launching,
    /// activating and terminating an application posts the matching workspace notifications, and
    /// terminating the frontmost one brings the Finder back to the front. Window, pasteboard,
    /// status item and application calls write entries to MacHost's record. NSWindow numbers
    /// windows from one upward in a weak table that NSApplication.WindowWithWindowNumber reads.
    /// </summary>
    public enum NSApplicationActivationPolicy : long
    {
        Regular = 0,
        Accessory = 1,
        Prohibited = 2
    }

    [Flags]
    public enum NSApplicationActivationOptions : ulong
    {
        Default = 0,
        ActivateAllWindows = 1,
        ActivateIgnoringOtherApps = 2
    }

    public class NSApplication : NSObject
    {
        public static NSApplication SharedApplication { get; } = new NSApplication();

        public NSWindow WindowWithWindowNumber(nint windowNumber) => NSWindow.FromWindowNumber((Int32)windowNumber);
    }

    public class NSRunningApplication : NSObject
    {
        public NSRunningApplication(Int32 processIdentifier, String bundleIdentifier, String localizedName, String bundlePath,
                                    NSApplicationActivationPolicy activationPolicy = NSApplicationActivationPolicy.Regular)
        {
            this.ProcessIdentifier = processIdentifier;
            this.BundleIdentifier = bundleIdentifier;
            this.LocalizedName = localizedName;
            this.BundleUrl = bundlePath == null ? null : NSUrl.FromFilename(bundlePath);
            this.ExecutableUrl = bundlePath == null ? null : NSUrl.FromFilename(System.IO.Path.Combine(bundlePath, "Contents", "MacOS", localizedName ?? ""));
            this.ActivationPolicy = activationPolicy;
        }

        public Int32 ProcessIdentifier { get; }

        public String BundleIdentifier { get; }

        public String LocalizedName { get; }

        public NSUrl BundleUrl { get; }

        public NSUrl ExecutableUrl { get; }

        public NSApplicationActivationPolicy ActivationPolicy { get; }

        public Boolean Active => ReferenceEquals(NSWorkspace.SharedWorkspace.FrontmostApplication, this);

        public Boolean Terminated { get; private set; }

        public static NSRunningApplication GetRunningApplication(Int32 processIdentifier)
            => NSWorkspace.SharedWorkspace.RunningApplications.FirstOrDefault(a => a.ProcessIdentifier == processIdentifier);

        public static NSRunningApplication[] GetRunningApplications(String bundleIdentifier)
            => NSWorkspace.SharedWorkspace.RunningApplications.Where(a => a.BundleIdentifier == bundleIdentifier).ToArray();

        /// <summary>
        /// Always returns true here and makes the application frontmost at once, whereas AppKit's
        /// Activate can return false.
        /// </summary>
        public Boolean Activate(NSApplicationActivationOptions options)
        {
            MacHost.Record("NSRunningApplication.Activate", $"{this.BundleIdentifier} ({this.ProcessIdentifier})");
            NSWorkspace.SharedWorkspace.ActivateApplication(this);
            return true;
        }

        /// <summary>
        /// Always returns true and removes the application at once, whereas in AppKit Terminate
        /// only asks the application to quit, and the application may refuse.
        /// </summary>
        public Boolean Terminate()
        {
            MacHost.Record("NSRunningApplication.Terminate", $"{this.BundleIdentifier} ({this.ProcessIdentifier})");
            NSWorkspace.SharedWorkspace.TerminateApplication(this);
            return true;
        }

        public override String Description => $"{this.BundleIdentifier} ({this.ProcessIdentifier})";
    }

    public class NSWorkspaceApplicationEventArgs : NSNotificationEventArgs
    {
        public NSWorkspaceApplicationEventArgs(NSNotification notification, NSRunningApplication application) : base(notification)
            => this.Application = application;

        public NSRunningApplication Application { get; }
    }

    /// <summary>The user's applications and the workspace's notifications. MacHost plays the user's part through it.</summary>
    public class NSWorkspace : NSObject
    {
        private readonly List<NSRunningApplication> _applications = new List<NSRunningApplication>();

        private readonly NSRunningApplication _finder = new NSRunningApplication(100, "com.apple.finder", "Finder", "/System/Library/CoreServices/Finder.app");

        private NSRunningApplication _frontmost;

        /// <summary>A Mac always runs the Finder: it is in front when the program starts and when the application in front quits.</summary>
        public NSWorkspace()
        {
            this._applications.Add(this._finder);
            this._frontmost = this._finder;
        }

        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

        public NSRunningApplication[] RunningApplications
        {
            get
            {
                lock (this._applications)
                {
                    return this._applications.ToArray();
                }
            }
        }

        public NSRunningApplication FrontmostApplication => this._frontmost;

        /// <summary>The user launches an application: it runs, comes to the front, and both are notified.</summary>
        public NSRunningApplication LaunchApplication(Int32 processIdentifier, String bundleIdentifier, String localizedName, String bundlePath)
        {
            var application = new NSRunningApplication(processIdentifier, bundleIdentifier, localizedName, bundlePath);
            lock (this._applications)
            {
                this._applications.Add(application);
            }

            Notifications.Post(Notifications.DidLaunchApplicationName, application);
            this.ActivateApplication(application);
            return application;
        }

        public void ActivateApplication(NSRunningApplication application)
        {
            if (ReferenceEquals(this._frontmost, application))
            {
                return;
            }

            this._frontmost = application;
            Notifications.Post(Notifications.DidActivateApplicationName, application);
        }

        public void TerminateApplication(NSRunningApplication application)
        {
            lock (this._applications)
            {
                this._applications.Remove(application);
            }

            Notifications.Post(Notifications.DidTerminateApplicationName, application);
            if (ReferenceEquals(this._frontmost, application))
            {
                this.ActivateApplication(this._finder);
            }
        }

        public static class Notifications
        {
            public const String WillSleepName = "NSWorkspaceWillSleepNotification";
            public const String DidWakeName = "NSWorkspaceDidWakeNotification";
            public const String ScreensDidSleepName = "NSWorkspaceScreensDidSleepNotification";
            public const String ScreensDidWakeName = "NSWorkspaceScreensDidWakeNotification";
            public const String WillPowerOffName = "NSWorkspaceWillPowerOffNotification";
            public const String DidLaunchApplicationName = "NSWorkspaceDidLaunchApplicationNotification";
            public const String DidActivateApplicationName = "NSWorkspaceDidActivateApplicationNotification";
            public const String DidTerminateApplicationName = "NSWorkspaceDidTerminateApplicationNotification";

            private sealed class Observer : NSObject
            {
                public String Name;

                public Action<NSNotification, NSRunningApplication> Handler;

                protected override void Dispose(Boolean disposing)
                {
                    lock (_observers)
                    {
                        _observers.Remove(this);
                    }
                }
            }

            private static readonly List<Observer> _observers = new List<Observer>();

            private static NSObject Add(String name, Action<NSNotification, NSRunningApplication> handler)
            {
                var observer = new Observer { Name = name, Handler = handler };
                lock (_observers)
                {
                    _observers.Add(observer);
                }

                return observer;
            }

            private static NSObject AddPlain(String name, EventHandler<NSNotificationEventArgs> handler)
                => Add(name, (n, _) => handler?.Invoke(null, new NSNotificationEventArgs(n)));

            private static NSObject AddApplication(String name, EventHandler<NSWorkspaceApplicationEventArgs> handler)
                => Add(name, (n, a) => handler?.Invoke(null, new NSWorkspaceApplicationEventArgs(n, a)));

            /// <summary>Delivers a workspace notification to its observers on the main thread.</summary>
            public static void Post(String name, NSRunningApplication application = null)
            {
                Observer[] observers;
                lock (_observers)
                {
                    observers = _observers.Where(o => o.Name == name).ToArray();
                }

                var notification = new NSNotification(name, application);
                foreach (var observer in observers)
                {
                    MacHost.BeginInvokeOnMainThread(() => observer.Handler(notification, application));
                }
            }

            public static NSObject ObserveWillSleep(EventHandler<NSNotificationEventArgs> handler) => AddPlain(WillSleepName, handler);

            public static NSObject ObserveDidWake(EventHandler<NSNotificationEventArgs> handler) => AddPlain(DidWakeName, handler);

            public static NSObject ObserveScreensDidSleep(EventHandler<NSNotificationEventArgs> handler) => AddPlain(ScreensDidSleepName, handler);

            public static NSObject ObserveScreensDidWake(EventHandler<NSNotificationEventArgs> handler) => AddPlain(ScreensDidWakeName, handler);

            public static NSObject ObserveWillPowerOff(EventHandler<NSNotificationEventArgs> handler) => AddPlain(WillPowerOffName, handler);

            public static NSObject ObserveDidLaunchApplication(EventHandler<NSWorkspaceApplicationEventArgs> handler) => AddApplication(DidLaunchApplicationName, handler);

            public static NSObject ObserveDidActivateApplication(EventHandler<NSWorkspaceApplicationEventArgs> handler) => AddApplication(DidActivateApplicationName, handler);

            public static NSObject ObserveDidTerminateApplication(EventHandler<NSWorkspaceApplicationEventArgs> handler) => AddApplication(DidTerminateApplicationName, handler);
        }
    }

    public enum NSEventType : ulong
    {
        LeftMouseUp = 2,
        LeftMouseDragged = 6,
        KeyDown = 10,
        KeyUp = 11,
        FlagsChanged = 12,
        SystemDefined = 14
    }

    [Flags]
    public enum NSEventModifierMask : ulong
    {
        AlphaShiftKeyMask = 1 << 16,
        ShiftKeyMask = 1 << 17,
        ControlKeyMask = 1 << 18,
        AlternateKeyMask = 1 << 19,
        CommandKeyMask = 1 << 20
    }

    [Flags]
    public enum NSEventMask : ulong
    {
        LeftMouseUp = 1UL << 2,
        LeftMouseDragged = 1UL << 6
    }

    public class NSGraphicsContext : NSObject
    {
    }

    public class NSEvent : NSObject
    {
        private NSEvent(NSEventType type, NSEventModifierMask flags, Int16 subtype, IntPtr data1, IntPtr data2)
        {
            this.Type = type;
            var cgEvent = new CGEvent(type, (Int64)flags, subtype, data1, data2);
            this.CGEvent = cgEvent.Handle;
        }

        private sealed class Monitor : NSObject
        {
            public NSEventMask Mask;

            public Action<NSEvent> Handler;
        }

        private static readonly List<Monitor> _monitors = new List<Monitor>();

        private NSEvent(NSEventType type, Double deltaY)
        {
            this.Type = type;
            this.DeltaY = (NFloat)deltaY;
        }

        public NSEventType Type { get; }

        public NFloat DeltaY { get; }

        /// <summary>The modifier keys the user holds now.</summary>
        public static NSEventModifierMask CurrentModifierFlags { get; set; }

        /// <summary>Watches the user's mouse and keyboard events sent to other applications.</summary>
        public static NSObject AddGlobalMonitorForEventsMatchingMask(NSEventMask mask, Action<NSEvent> handler)
        {
            var monitor = new Monitor { Mask = mask, Handler = handler };
            lock (_monitors)
            {
                _monitors.Add(monitor);
            }

            return monitor;
        }

        public static void RemoveMonitor(NSObject eventMonitor)
        {
            lock (_monitors)
            {
                _monitors.Remove(eventMonitor as Monitor);
            }
        }

        /// <summary>The user drags the mouse with the left button held (deltaY in points, down is positive).</summary>
        public static void UserDragsMouse(Double deltaY) => Deliver(NSEventMask.LeftMouseDragged, new NSEvent(NSEventType.LeftMouseDragged, deltaY));

        /// <summary>The user lets go of the left button.</summary>
        public static void UserReleasesMouse() => Deliver(NSEventMask.LeftMouseUp, new NSEvent(NSEventType.LeftMouseUp, 0));

        private static void Deliver(NSEventMask kind, NSEvent evt)
        {
            Monitor[] monitors;
            lock (_monitors)
            {
                monitors = _monitors.Where(m => (m.Mask & kind) != 0).ToArray();
            }

            foreach (var monitor in monitors)
            {
                MacHost.BeginInvokeOnMainThread(() => monitor.Handler(evt));
            }
        }

        public static NSEvent OtherEvent(NSEventType type, CGPoint location, NSEventModifierMask flags, Double time, IntPtr windowNumber,
                                         NSGraphicsContext context, Int16 subtype, IntPtr data1, IntPtr data2)
            => new NSEvent(type, flags, subtype, data1, data2);

        /// <summary>The event as a Quartz event (a CGEventRef).</summary>
        public IntPtr CGEvent { get; }
    }

    public class NSPasteboard : NSObject
    {
        public static readonly String NSPasteboardTypeString = "public.utf8-plain-text";

        public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard();

        /// <summary>
        /// Ignores the types and the owner and returns 1, whereas AppKit returns the pasteboard's
        /// new change count.
        /// </summary>
        public Int64 DeclareTypes(String[] newTypes, NSObject newOwner) => 1;

        public Boolean SetStringForType(String value, String dataType)
        {
            MacHost.PasteboardString = value;
            MacHost.Record("NSPasteboard.SetString", value);
            return true;
        }

        /// <summary>
        /// Ignores dataType, unlike AppKit, which gives null when the pasteboard holds no data of
        /// that type.
        /// </summary>
        public String GetStringForType(String dataType) => MacHost.PasteboardString;

        /// <summary>
        /// Returns 1 every time, whereas AppKit returns the new change count.
        /// </summary>
        public Int64 ClearContents()
        {
            MacHost.PasteboardString = null;
            MacHost.Record("NSPasteboard.ClearContents", "");
            return 1;
        }
    }

    public class NSScreen : NSObject
    {
        /// <summary>
        /// One fixed screen of 1440 by 900 points at scale 2, whatever the machine has.
        /// </summary>
        public static NSScreen[] Screens { get; } = { new NSScreen() };

        public static NSScreen MainScreen => Screens[0];

        /// <summary>The screen without the menu bar (25 points at the top).</summary>
        public CGRect VisibleFrame => new CGRect((Double)this.Frame.X, (Double)this.Frame.Y, (Double)this.Frame.Width, (Double)this.Frame.Height - 25);

        public NFloat BackingScaleFactor { get; set; } = 2;

        public CGRect Frame { get; set; } = new CGRect(0, 0, 1440, 900);
    }

    public class NSColor : NSObject
    {
        public static NSColor Clear { get; } = new NSColor();
    }

    public enum NSWindowLevel : long
    {
        Normal = 0,
        Floating = 3,
        ModalPanel = 8,
        MainMenu = 24,
        Status = 25,
        PopUpMenu = 101,
        ScreenSaver = 1000
    }

    [Flags]
    public enum NSWindowStyle : ulong
    {
        Borderless = 0,
        Titled = 1,
        Closable = 2,
        Miniaturizable = 4,
        Resizable = 8,
        NonactivatingPanel = 128
    }

    public enum NSBackingStore : ulong
    {
        Retained = 0,
        Nonretained = 1,
        Buffered = 2
    }

    public class NSView : NSObject
    {
        public NSView()
        {
        }

        public NSView(CGRect frame) => this.Frame = frame;

        public CGRect Frame { get; set; }

        /// <summary>Asks for the view to be drawn again: it draws on the main thread.</summary>
        public virtual Boolean NeedsDisplay
        {
            // Always false here, whereas in AppKit the getter tells whether the view is marked for
            // drawing.
            get => false;
            // Each true set queues its own DrawRect of the whole frame, whereas AppKit gathers
            // requests into one later draw.
            set
            {
                if (value)
                {
                    MacHost.BeginInvokeOnMainThread(() => this.DrawRect(this.Frame));
                }
            }
        }

        public virtual void DrawRect(CGRect dirtyRect)
        {
        }
    }

    /// <summary>A window. Its showing and hiding is kept in MacHost's record.</summary>
    public class NSWindow : NSObject
    {
        private static readonly Dictionary<Int32, WeakReference<NSWindow>> _windows = new Dictionary<Int32, WeakReference<NSWindow>>();

        private static Int32 _lastWindowNumber;

        private CGRect _frame;

        /// <summary>
        /// The content rectangle becomes the frame unchanged, whereas AppKit's frame also takes in
        /// the title bar of a titled window.
        /// </summary>
        public NSWindow(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, Boolean deferCreation)
        {
            this._frame = contentRect;
            this.StyleMask = aStyle;
            lock (_windows)
            {
                this.WindowNumber = ++_lastWindowNumber;
                _windows[_lastWindowNumber] = new WeakReference<NSWindow>(this);
            }
        }

        internal static NSWindow FromWindowNumber(Int32 windowNumber)
        {
            lock (_windows)
            {
                return _windows.TryGetValue(windowNumber, out var reference) && reference.TryGetTarget(out var window) ? window : null;
            }
        }

        public nint WindowNumber { get; }

        /// <summary>
        /// Always the main screen, whereas AppKit gives the screen the window is on, or null when
        /// it is on none.
        /// </summary>
        public NSScreen Screen => NSScreen.MainScreen;

        public NSWindowStyle StyleMask { get; set; }

        public void SetFrame(CGRect frameRect, Boolean display)
        {
            this._frame = frameRect;
            MacHost.Record("NSWindow.SetFrame", $"{this.GetType().Name} {this.WindowNumber} at {this._frame.X},{this._frame.Y} size {this._frame.Width}x{this._frame.Height}");
        }

        public NSColor BackgroundColor { get; set; }

        public Boolean IsOpaque { get; set; } = true;

        public NSWindowLevel Level { get; set; }

        public Boolean IgnoresMouseEvents { get; set; }

        public NFloat AlphaValue { get; set; } = 1;

        public NSView ContentView { get; set; }

        public Boolean IsVisible { get; private set; }

        public CGRect Frame => this._frame;

        public virtual void AwakeFromNib()
        {
        }

        public void SetFrameOrigin(CGPoint origin) => this._frame = new CGRect(origin.X, origin.Y, this._frame.Width, this._frame.Height);

        public void OrderFront(NSObject sender)
        {
            this.IsVisible = true;
            MacHost.Record("NSWindow.OrderFront", $"{this.GetType().Name} at {this._frame.X},{this._frame.Y} size {this._frame.Width}x{this._frame.Height} level {(Int64)this.Level}");
            this.ContentView?.DrawRect(this._frame);
        }

        public void OrderOut(NSObject sender)
        {
            this.IsVisible = false;
            MacHost.Record("NSWindow.OrderOut", this.GetType().Name);
        }
    }

    public class NSPanel : NSWindow
    {
        public NSPanel(CGRect contentRect, NSWindowStyle aStyle, NSBackingStore bufferingType, Boolean deferCreation)
            : base(contentRect, aStyle, bufferingType, deferCreation)
        {
        }

        public Boolean BecomesKeyOnlyIfNeeded { get; set; }

        public Boolean FloatingPanel { get; set; }
    }

    public class NSWindowController : NSObject
    {
        public NSWindowController()
        {
        }

        public NSWindow Window { get; set; }
    }
}

namespace AppKit
{
    using System;

    using Foundation;

    using MacFrameworks;

    public enum NSStatusItemLength
    {
        Variable = -1,
        Square = -2
    }

    public class NSStatusBarButton : NSView
    {
        public String Title { get; set; }
    }

    public class NSStatusItem : NSObject
    {
        public NSStatusBarButton Button { get; } = new NSStatusBarButton();
    }

    /// <summary>The menu bar's status items; adding and removing one is kept in MacHost's record.</summary>
    public class NSStatusBar : NSObject
    {
        public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();

        public NSStatusItem CreateStatusItem(NSStatusItemLength length)
        {
            MacHost.Record("NSStatusBar.CreateStatusItem", length.ToString());
            return new NSStatusItem();
        }

        public void RemoveStatusItem(NSStatusItem item) => MacHost.Record("NSStatusBar.RemoveStatusItem", item.Button.Title ?? "");
    }
}
