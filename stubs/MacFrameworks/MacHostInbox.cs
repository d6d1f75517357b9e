// Stand-in for the user at the Mac and the hardware on its desk: the way in from outside the process. A run of the
// service is given the machine's events by files dropped into <temp dir>/MacHost/in (the folder is made at the
// start), each holding one command a line; the files are read in the order of their names, run and deleted. A
// command given is recorded ("In"), one that can't run too ("In.Refused"). The commands:
//   front NAME               the application NAME (bundle identifier or name) comes to the front; one that doesn't
//                            run is launched first, as NAME (bundle identifier and name), from /Applications/NAME.app
//   quit NAME                the running application NAME quits
//   launch NAME FILE         the application NAME (bundle identifier; its name is its tree's title) is launched with
//                            the accessibility tree of FILE (MacAccessibility.ReadTree)
//   sleep | wake             the machine goes to sleep or wakes
//   lock | unlock            the screen is locked or unlocked
//   usb-plug ID VID PID [PORT]   a USB serial device (ids in hex) is plugged in: /dev/cu.usbmodemID links to PORT
//                            (default: an empty file <temp dir>/MacHost/ID)
//   usb-unplug ID            it is unplugged
//   midi-plug NAME           a MIDI device NAME is plugged in; midi-unplug NAME unplugs it
//   midi-send BYTES NAME     the MIDI device NAME sends BYTES (hex, e.g. DA-0C-7F or DA0C7F)
// What the program sends to a MIDI device is in the record ("MIDISend").
namespace MacFrameworks
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using AppKit;

    using Foundation;

    using NativeInteropMac.IOKit;

    public static class MacHostInbox
    {
        private static Timer _timer;

        private static Int32 _nextProcessIdentifier = 5000;

        private static String Folder => Path.Combine(MacHost.TempDirectory, "MacHost", "in");

        public static void Start()
        {
            try
            {
                Directory.CreateDirectory(Folder);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }

            // One pass at a time: the next one is 200 ms after the end of the last.
            _timer = new Timer(_ =>
            {
                ReadFolder();
                _timer.Change(200, Timeout.Infinite);
            });
            _timer.Change(200, Timeout.Infinite);
        }

        private static void ReadFolder()
        {
            String[] files;
            try
            {
                files = Directory.GetFiles(Folder).Order(StringComparer.Ordinal).ToArray();
            }
            catch (IOException)
            {
                return;
            }

            foreach (var file in files)
            {
                String[] lines;
                try
                {
                    lines = File.ReadAllLines(file);
                    // A file still empty is being written: it is read at the next pass.
                    if (lines.Length == 0)
                    {
                        continue;
                    }

                    File.Delete(file);
                }
                catch (IOException)
                {
                    continue;
                }

                foreach (var line in lines.Select(l => l.Trim()).Where(l => l.Length > 0))
                {
                    try
                    {
                        MacHost.Record("In", line);
                        Run(line);
                    }
                    catch (Exception ex)
                    {
                        MacHost.Record("In.Refused", $"{line}: {ex.Message}");
                    }
                }
            }
        }

        private static void Run(String line)
        {
            var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var rest = words.Length > 1 ? words[1].Trim() : "";
            var arguments = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var workspace = NSWorkspace.SharedWorkspace;
            switch (words[0])
            {
                case "front":
                    var application = FindApplication(rest);
                    if (application == null)
                    {
                        workspace.LaunchApplication(Interlocked.Increment(ref _nextProcessIdentifier), rest, rest, $"/Applications/{rest}.app");
                    }
                    else
                    {
                        workspace.ActivateApplication(application);
                    }

                    break;

                case "launch":
                    var tree = MacAccessibility.ReadTree(rest.Substring(arguments[0].Length).Trim());
                    var processIdentifier = Interlocked.Increment(ref _nextProcessIdentifier);
                    MacAccessibility.AddApplication(processIdentifier, tree);
                    var name = tree.Get("AXTitle") as String ?? arguments[0];
                    workspace.LaunchApplication(processIdentifier, arguments[0], name, $"/Applications/{name}.app");
                    break;

                case "quit":
                    workspace.TerminateApplication(FindApplication(rest) ?? throw new ArgumentException("no such application"));
                    break;

                case "sleep":
                    NSWorkspace.Notifications.Post(NSWorkspace.Notifications.WillSleepName);
                    break;

                case "wake":
                    NSWorkspace.Notifications.Post(NSWorkspace.Notifications.DidWakeName);
                    break;

                case "lock":
                    NSDistributedNotificationCenter.DefaultCenter.PostNotificationName("com.apple.screenIsLocked");
                    break;

                case "unlock":
                    NSDistributedNotificationCenter.DefaultCenter.PostNotificationName("com.apple.screenIsUnlocked");
                    break;

                case "usb-plug":
                    var port = arguments.Length > 3 ? arguments[3] : Path.Combine(MacHost.TempDirectory, "MacHost", arguments[0]);
                    if (!File.Exists(port))
                    {
                        File.WriteAllBytes(port, Array.Empty<Byte>());
                    }

                    SerialPortIOKit.Plug(arguments[0], Convert.ToInt32(arguments[1], 16), Convert.ToInt32(arguments[2], 16), "/dev/cu.usbmodem" + arguments[0], port);
                    break;

                case "usb-unplug":
                    SerialPortIOKit.Unplug(rest);
                    break;

                case "midi-plug":
                    CoreMidi.Midi.AddDevice(rest);
                    break;

                case "midi-unplug":
                    CoreMidi.Midi.RemoveDevice(FindMidiDevice(rest));
                    break;

                case "midi-send":
                    var bytes = Convert.FromHexString(arguments[0].Replace("-", ""));
                    FindMidiDevice(rest.Substring(arguments[0].Length).Trim()).Source.Receive(bytes);
                    break;

                default:
                    throw new ArgumentException("no such command");
            }
        }

        private static NSRunningApplication FindApplication(String name)
            => NSWorkspace.SharedWorkspace.RunningApplications.FirstOrDefault(a => a.BundleIdentifier == name || a.LocalizedName == name);

        private static CoreMidi.MidiDevice FindMidiDevice(String name)
        {
            for (nint i = 0; i < CoreMidi.Midi.DeviceCount; i++)
            {
                if (CoreMidi.Midi.GetDevice(i) is { } device && device.Name == name)
                {
                    return device;
                }
            }

            throw new ArgumentException("no such MIDI device");
        }
    }
}
