// Stand-in for Apple's Core Graphics framework (.NET for macOS binding and the Quartz event functions):
// geometry, and Quartz events. A posted event is kept in MacHost's record ("CGEventPost"); a key press also
// goes to the application in front, whose accessibility tree may show a panel for it (MacAccessibility).
namespace CoreGraphics
{
    using System;
    using System.Globalization;
    using System.Runtime.InteropServices;

    using MacFrameworks;

    /// <summary>
    /// Imitates Core Graphics geometry and Quartz events. Posting a CGEvent writes its Describe
    /// text and tap to MacHost's record, a mouse-move also updates MacHost's pointer position, and
    /// a key-down is passed to MacAccessibility.PressKey.
    /// </summary>
    public struct CGPoint
    {
        public CGPoint(Double x, Double y)
        {
            this.X = (NFloat)x;
            this.Y = (NFloat)y;
        }

        public NFloat X;

        public NFloat Y;
    }

    public struct CGSize
    {
        public CGSize(Double width, Double height)
        {
            this.Width = (NFloat)width;
            this.Height = (NFloat)height;
        }

        public NFloat Width;

        public NFloat Height;
    }

    public struct CGRect
    {
        public CGRect(Double x, Double y, Double width, Double height)
        {
            this.X = (NFloat)x;
            this.Y = (NFloat)y;
            this.Width = (NFloat)width;
            this.Height = (NFloat)height;
        }

        public NFloat X;

        public NFloat Y;

        public NFloat Width;

        public NFloat Height;

        public CGSize Size => new CGSize(this.Width, this.Height);
    }

    public enum CGEventSourceStateID
    {
        Private = -1,
        CombinedSession = 0,
        HidSystem = 1
    }

    public enum CGEventTapLocation
    {
        HID = 0,
        Session = 1,
        AnnotatedSession = 2
    }

    public enum CGEventType : uint
    {
        Null = 0,
        LeftMouseDown = 1,
        LeftMouseUp = 2,
        RightMouseDown = 3,
        RightMouseUp = 4,
        MouseMoved = 5,
        LeftMouseDragged = 6,
        RightMouseDragged = 7,
        KeyDown = 10,
        KeyUp = 11,
        FlagsChanged = 12,
        SystemDefined = 14,
        ScrollWheel = 22,
        OtherMouseDown = 25,
        OtherMouseUp = 26
    }

    public enum CGMouseButton : uint
    {
        Left = 0,
        Right = 1,
        Center = 2
    }

    public enum CGScrollEventUnit : uint
    {
        Pixel = 0,
        Line = 1
    }

    public enum CGEventField
    {
        MouseEventClickState = 1,
        KeyboardEventKeycode = 9
    }

    [Flags]
    public enum CGEventFlags : ulong
    {
        None = 0,
        Shift = 0x00020000,
        Control = 0x00040000,
        Alternate = 0x00080000,
        Command = 0x00100000
    }

    public class CGEventSource : IDisposable
    {
        public CGEventSource(CGEventSourceStateID stateID) => this.StateID = stateID;

        public CGEventSourceStateID StateID { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>A Quartz event: keyboard, mouse, scroll wheel or system-defined (media keys).</summary>
    public class CGEvent : IDisposable
    {
        /// <summary>
        /// The source is ignored, whereas Quartz takes the new event's state from it.
        /// </summary>
        public CGEvent(CGEventSource source, UInt16 virtualKey, Boolean keyDown)
        {
            this.Type = keyDown ? CGEventType.KeyDown : CGEventType.KeyUp;
            this.KeyCode = virtualKey;
        }

        internal CGEvent(CGEventType type, Double x, Double y, CGMouseButton button)
        {
            this.Type = type;
            this.X = x;
            this.Y = y;
            this.MouseButton = button;
        }

        internal CGEvent(CGEventType type)
        {
            this.Type = type;
            this.X = MacHost.MouseX;
            this.Y = MacHost.MouseY;
        }

        /// <summary>
        /// data2 is taken but not kept, unlike a real system-defined event, which carries it.
        /// </summary>
        internal CGEvent(AppKit.NSEventType type, Int64 flags, Int16 subtype, Int64 data1, Int64 data2)
        {
            this.Type = (CGEventType)(UInt32)type;
            this.Flags = (CGEventFlags)(UInt64)flags;
            this.Subtype = subtype;
            this.Data1 = data1;
        }

        public IntPtr Handle => MacHandles.GetHandle(this);

        public CGEventType Type { get; set; }

        public UInt16 KeyCode { get; set; }

        public CGEventFlags Flags { get; set; }

        public String UnicodeString { get; private set; }

        public Double X { get; }

        public Double Y { get; }

        public CGMouseButton MouseButton { get; }

        public Int64 ClickState { get; set; } = 1;

        public Int32 ScrollLines { get; set; }

        public Int16 Subtype { get; }

        public Int64 Data1 { get; }

        public void SetUnicodeString(String value) => this.UnicodeString = value;

        public static void Post(CGEvent evt, CGEventTapLocation location) => evt.Post(location);

        /// <summary>
        /// Nothing reaches the system: the event goes only to MacHost's record and, for a key-down,
        /// to MacAccessibility.
        /// </summary>
        internal void Post(CGEventTapLocation location)
        {
            if (this.Type == CGEventType.MouseMoved)
            {
                MacHost.MouseX = this.X;
                MacHost.MouseY = this.Y;
            }

            MacHost.Record("CGEventPost", this.Describe() + " tap=" + location);
            if (this.Type == CGEventType.KeyDown)
            {
                MacAccessibility.PressKey(this.KeyCode, this.Flags);
            }
        }

        public String Describe()
        {
            var c = CultureInfo.InvariantCulture;
            switch (this.Type)
            {
                case CGEventType.KeyDown:
                case CGEventType.KeyUp:
                case CGEventType.FlagsChanged:
                    return String.Format(c, "{0} keycode={1} flags=0x{2:X}{3}", this.Type, this.KeyCode, (UInt64)this.Flags,
                                         this.UnicodeString == null ? "" : " text=" + this.UnicodeString);
                case CGEventType.ScrollWheel:
                    return String.Format(c, "ScrollWheel lines={0} flags=0x{1:X}", this.ScrollLines, (UInt64)this.Flags);
                case CGEventType.SystemDefined:
                    return String.Format(c, "SystemDefined subtype={0} data1=0x{1:X} flags=0x{2:X}", this.Subtype, this.Data1, (UInt64)this.Flags);
                default:
                    return String.Format(c, "{0} at {1},{2} button={3} clicks={4}", this.Type, this.X, this.Y, this.MouseButton, this.ClickState);
            }
        }

        public void Dispose()
        {
        }
    }
}
