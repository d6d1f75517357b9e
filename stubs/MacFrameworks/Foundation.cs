// Stand-in for Apple's Foundation framework (.NET for macOS binding): only the types and members the
// macOS layer calls. Tasks and AppleScripts are not run: they are kept in MacHost's record.
namespace Foundation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;

    using MacFrameworks;

    using ObjCRuntime;

    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Class)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(String selector) => this.Selector = selector;

        public String Selector { get; }
    }

    public class NSObject : IDisposable
    {
        private NativeHandle _handle;

        public NSObject()
        {
        }

        public NativeHandle Handle
        {
            get
            {
                if (this._handle == NativeHandle.Zero)
                {
                    this._handle = MacHandles.GetHandle(this);
                }

                return this._handle;
            }
            set => this._handle = value;
        }

        /// <summary>The object's description; an object made for another handle describes that handle's object.</summary>
        public virtual String Description
        {
            get
            {
                var target = MacHandles.Get(this.Handle);
                return target != null && !ReferenceEquals(target, this) ? target.ToString() : this.GetType().Name;
            }
        }

        /// <summary>
        /// Any key gives null in this stub, also on subclasses other than NSDictionary;
        /// Foundation's key-value coding looks the key up on the object and throws for a key the
        /// class does not define.
        /// </summary>
        public virtual NSObject ValueForKey(NSString key) => null;

        public void BeginInvokeOnMainThread(Action action) => MacHost.BeginInvokeOnMainThread(action);

        public void InvokeOnMainThread(Action action) => MacHost.InvokeOnMainThread(action);

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
        }

        public override String ToString() => this.Description;
    }

    public class NSString : NSObject
    {
        private readonly String _value;

        public NSString(String value) => this._value = value ?? "";

        public static explicit operator NSString(String value) => new NSString(value);

        public static implicit operator String(NSString value) => value?._value;

        public static String FromHandle(IntPtr handle)
        {
            switch (MacHandles.Get(handle))
            {
                case null:
                    return null;
                case NSString s:
                    return s._value;
                case CoreFoundation.CFString cf:
                    return cf.ToString();
                case var other:
                    return other.ToString();
            }
        }

        public override String Description => this._value;

        public override Boolean Equals(Object obj) => obj is NSString other && other._value == this._value;

        public override Int32 GetHashCode() => this._value.GetHashCode();
    }

    public class NSNumber : NSObject
    {
        private readonly Double _value;

        public NSNumber(Int32 value) => this._value = value;

        public NSNumber(Boolean value) => this._value = value ? 1 : 0;

        public NSNumber(Double value) => this._value = value;

        public Boolean BoolValue => this._value != 0;

        public Int32 Int32Value => (Int32)this._value;

        public Double DoubleValue => this._value;

        public override String Description => this._value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public class NSValue : NSObject
    {
        private readonly IntPtr _pointer;

        private NSValue(IntPtr pointer) => this._pointer = pointer;

        public static NSValue ValueFromPointer(IntPtr pointer) => new NSValue(pointer);

        /// <summary>The object the pointer refers to.</summary>
        public NSObject NonretainedObjectValue => MacHandles.Get(this._pointer) as NSObject;
    }

    public class NSArray : NSObject
    {
        private readonly NSObject[] _items;

        public NSArray(params NSObject[] items) => this._items = items ?? new NSObject[0];

        public Int32 Count => this._items.Length;

        public NSObject this[Int32 index] => this._items[index];

        public static T[] ArrayFromHandle<T>(IntPtr handle) where T : class
        {
            var array = MacHandles.Get(handle) as NSArray;
            return array == null ? null : array._items.Cast<T>().ToArray();
        }
    }

    public class NSDictionary : NSObject
    {
        private readonly Dictionary<String, NSObject> _values;

        public NSDictionary(IDictionary<String, NSObject> values) => this._values = new Dictionary<String, NSObject>(values);

        public Boolean TryGetValue(NSObject key, out NSObject value) => this._values.TryGetValue(key?.ToString() ?? "", out value);

        public override NSObject ValueForKey(NSString key) => this._values.TryGetValue(key, out var value) ? value : null;

        public Int32 Count => this._values.Count;
    }

    public class NSError : NSObject
    {
        public NSError(String description) => this.LocalizedDescription = description;

        public String LocalizedDescription { get; }

        public override String Description => this.LocalizedDescription;
    }

    public class NSUrl : NSObject
    {
        private NSUrl(String path, String absoluteString)
        {
            this.Path = path;
            this.AbsoluteString = absoluteString;
        }

        public NSUrl(String urlString) : this(urlString.StartsWith("file://") ? Uri.UnescapeDataString(urlString.Substring(7)) : null, urlString)
        {
        }

        public static NSUrl FromFilename(String path) => new NSUrl(path, new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);

        public String Path { get; }

        public String AbsoluteString { get; }

        public override String Description => this.AbsoluteString;
    }

    public class NSData : NSObject
    {
        private readonly Byte[] _bytes;

        public NSData(Byte[] bytes) => this._bytes = bytes ?? new Byte[0];

        public static NSData FromStream(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return new NSData(memory.ToArray());
            }
        }

        public Byte[] ToArray() => (Byte[])this._bytes.Clone();

        public UInt64 Length => (UInt64)this._bytes.Length;

        /// <summary>The bytes as UTF-8 text.</summary>
        public override String ToString() => Encoding.UTF8.GetString(this._bytes);
    }

    public class NSFileHandle : NSObject
    {
        private Byte[] _data = new Byte[0];

        internal void SetData(Byte[] data) => this._data = data;

        public NSData ReadDataToEndOfFile() => new NSData(this._data);

        /// <summary>
        /// An empty body here; the real method closes the file descriptor.
        /// </summary>
        public void CloseFile()
        {
        }
    }

    public class NSPipe : NSObject
    {
        public NSFileHandle ReadHandle { get; } = new NSFileHandle();

        public NSFileHandle WriteHandle { get; } = new NSFileHandle();
    }

    /// <summary>
    /// A child process. Not run here: its launch is kept in MacHost's record, and it ends at once with status 0;
    /// a shell command for iconutil runs iconutil's stand-in.
    /// </summary>
    public class NSTask : NSObject
    {
        public String LaunchPath { get; set; }

        public String[] Arguments { get; set; }

        public NSObject StandardOutput { get; set; }

        public NSObject StandardError { get; set; }

        public Int32 TerminationStatus { get; private set; }

        public Boolean IsRunning { get; private set; }

        public void Launch()
        {
            MacHost.Record("NSTask.Launch", this.LaunchPath + " " + String.Join(" ", this.Arguments ?? new String[0]));

            var arguments = this.Arguments ?? new String[0];
            var command = this.LaunchPath == "/bin/bash" && arguments.Length > 0 ? arguments[arguments.Length - 1] : null;
            var words = command == null ? null : IconUtil.SplitShellWords(command);
            if (words != null && words.Count > 0 && words[0] == "iconutil")
            {
                this.TerminationStatus = IconUtil.Run(words, out var error);
                (this.StandardError as NSPipe)?.ReadHandle.SetData(Encoding.UTF8.GetBytes(error));
            }
        }

        /// <summary>
        /// Returns at once; the real method blocks until the launched process ends, and nothing
        /// runs in the background here.
        /// </summary>
        public void WaitUntilExit()
        {
        }
    }

    public class NSAppleEventDescriptor : NSObject
    {
        public NSAppleEventDescriptor(String stringValue) => this.StringValue = stringValue;

        public String StringValue { get; }
    }

    /// <summary>An AppleScript. Not run here: its execution is kept in MacHost's record.</summary>
    public class NSAppleScript : NSObject
    {
        private readonly String _source;

        public NSAppleScript(String source) => this._source = source;

        public NSAppleEventDescriptor ExecuteAndReturnError(out NSDictionary errorInfo)
        {
            MacHost.Record("NSAppleScript.Execute", this._source);
            errorInfo = null;
            return new NSAppleEventDescriptor("");
        }
    }

    public struct NSOperatingSystemVersion
    {
        public NSOperatingSystemVersion(Int64 major, Int64 minor, Int64 patchVersion)
        {
            this.Major = major;
            this.Minor = minor;
            this.PatchVersion = patchVersion;
        }

        public Int64 Major;

        public Int64 Minor;

        public Int64 PatchVersion;
    }

    public class NSProcessInfo : NSObject
    {
        public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();

        public NSOperatingSystemVersion OperatingSystemVersion
        {
            get
            {
                var version = MacHost.OperatingSystemVersion;
                return new NSOperatingSystemVersion(version.Major, version.Minor, Math.Max(0, version.Build));
            }
        }
    }

    public class NSNotification : NSObject
    {
        public NSNotification(String name, NSObject obj = null)
        {
            this.Name = name;
            this.Object = obj;
        }

        public String Name { get; }

        public NSObject Object { get; }
    }

    public class NSNotificationEventArgs : EventArgs
    {
        public NSNotificationEventArgs(NSNotification notification) => this.Notification = notification;

        public NSNotification Notification { get; }
    }

    /// <summary>Notifications between processes (screen lock, keyboard input source). MacHost posts them.</summary>
    public class NSDistributedNotificationCenter : NSObject
    {
        private sealed class Observer : NSObject
        {
            public String Name;

            public Action<NSNotification> Handler;
        }

        private readonly List<Observer> _observers = new List<Observer>();

        public static NSDistributedNotificationCenter DefaultCenter { get; } = new NSDistributedNotificationCenter();

        public NSObject AddObserver(NSString name, Action<NSNotification> handler)
        {
            var observer = new Observer { Name = name, Handler = handler };
            lock (this._observers)
            {
                this._observers.Add(observer);
            }

            return observer;
        }

        public void RemoveObserver(NSObject observer)
        {
            // As the binding: a null observer is refused.
            ArgumentNullException.ThrowIfNull(observer);
            lock (this._observers)
            {
                this._observers.RemoveAll(o => ReferenceEquals(o, observer));
            }
        }

        /// <summary>Delivers a notification to its observers on the main thread.</summary>
        public void PostNotificationName(String name)
        {
            Observer[] observers;
            lock (this._observers)
            {
                observers = this._observers.Where(o => o.Name == name).ToArray();
            }

            var notification = new NSNotification(name);
            foreach (var observer in observers)
            {
                MacHost.BeginInvokeOnMainThread(() => observer.Handler(notification));
            }
        }
    }

    /// <summary>An application bundle: reads its Contents/Info.plist (XML).</summary>
    public class NSBundle : NSObject
    {
        public NSBundle(String path)
        {
            this.BundlePath = path;
            var values = new Dictionary<String, NSObject>();
            var plistPath = System.IO.Path.Combine(path, "Contents", "Info.plist");
            if (File.Exists(plistPath))
            {
                // Only an XML Info.plist can be read here; Foundation also reads binary property
                // lists, which XDocument.Load rejects with an exception.
                var dict = XDocument.Load(plistPath).Root?.Element("dict");
                var nodes = dict?.Elements().ToArray() ?? new XElement[0];
                for (var i = 0; i + 1 < nodes.Length; i += 2)
                {
                    // Only key/string pairs are taken, so values of other plist types (arrays,
                    // dictionaries, booleans, integers) are left out, while Foundation's bundle
                    // puts every entry of Info.plist into its info dictionary.
                    if (nodes[i].Name == "key" && nodes[i + 1].Name == "string")
                    {
                        values[nodes[i].Value] = new NSString(nodes[i + 1].Value);
                    }
                }
            }

            // With no string entries at all InfoDictionary is null here; the real bundle gives a
            // dictionary of whatever the plist holds.
            this.InfoDictionary = values.Count == 0 ? null : new NSDictionary(values);
            this.BundleIdentifier = values.TryGetValue("CFBundleIdentifier", out var id) ? id.ToString() : null;
        }

        public String BundlePath { get; }

        public String BundleIdentifier { get; }

        public NSDictionary InfoDictionary { get; }

        public override String Description => this.BundlePath;
    }
}

namespace Foundation
{
    using System;

    using MacFrameworks;

    public class NSUserNotification : NSObject
    {
        public static readonly String NSUserNotificationDefaultSoundName = "DefaultSoundName";

        public String Title { get; set; }

        public String InformativeText { get; set; }

        public String SoundName { get; set; }

        public NSDictionary UserInfo { get; set; }
    }

    /// <summary>The notification centre: a delivered notification is kept in MacHost's record.</summary>
    public class NSUserNotificationCenter : NSObject
    {
        public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new NSUserNotificationCenter();

        public void DeliverNotification(NSUserNotification notification)
            => MacHost.Record("NSUserNotificationCenter.Deliver", $"{notification.Title}: {notification.InformativeText}");
    }
}
