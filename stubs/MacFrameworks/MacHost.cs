// Stand-in for the macOS host itself (window server, HID system, workspace, pasteboard, audio, MIDI and
// USB hardware, accessibility server) under the Apple framework stand-ins of this project.
// What the program asks of the OS is kept in MacHost's record (a run reads it in <temp dir>/MacHost.record);
// a test reads it and plays the OS's part (launching applications, sleeping, locking the screen, plugging
// devices) through MacHost; a run is given these events through MacHostInbox.
namespace MacFrameworks
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public sealed class MacHostEntry
    {
        public MacHostEntry(String kind, String detail)
        {
            this.Kind = kind;
            this.Detail = detail;
        }

        /// <summary>What was asked: "CGEventPost", "NSTask.Launch", "MIDISend", "AVAudioPlayer.Play", "NSWindow.OrderFront" ...</summary>
        public String Kind { get; }

        public String Detail { get; }

        public override String ToString() => $"{this.Kind}: {this.Detail}";
    }

    public static class MacHost
    {
        private static readonly List<MacHostEntry> _record = new List<MacHostEntry>();

        private static readonly BlockingCollection<Action> _mainQueue = new BlockingCollection<Action>();

        private static readonly Thread _mainThread;

        static MacHost()
        {
            // The main thread's run loop: AppKit work and notifications run here, one at a time.
            _mainThread = new Thread(RunMainLoop) { IsBackground = true, Name = "MacHost main run loop" };
            _mainThread.Start();
            MacHostInbox.Start();
        }

        /// <summary>Raised for each new record entry.</summary>
        public static event Action<MacHostEntry> Recorded;

        // The record

        public static void Record(String kind, String detail)
        {
            var entry = new MacHostEntry(kind, detail);
            lock (_record)
            {
                _record.Add(entry);
                AppendToRecordFile(entry);
            }

            Recorded?.Invoke(entry);
        }

        /// <summary>
        /// A run (the service in a process of its own) reads the record from the file MacHost.record in the program's
        /// temp directory (ZALBEVAN_TEMP_DIRECTORY, else $TMPDIR/Zalbevan), one entry a line.
        /// </summary>
        private static void AppendToRecordFile(MacHostEntry entry)
        {
            try
            {
                Directory.CreateDirectory(TempDirectory);
                File.AppendAllText(Path.Combine(TempDirectory, "MacHost.record"), $"{DateTime.Now:HH:mm:ss.fff} {entry}\n");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        /// <summary>The program's temp directory: ZALBEVAN_TEMP_DIRECTORY, else $TMPDIR/Zalbevan.</summary>
        internal static String TempDirectory
            => Environment.GetEnvironmentVariable("ZALBEVAN_TEMP_DIRECTORY") is { Length: > 0 } temp ? temp : Path.Combine(Path.GetTempPath(), "Zalbevan");

        public static MacHostEntry[] Entries
        {
            get
            {
                lock (_record)
                {
                    return _record.ToArray();
                }
            }
        }

        public static MacHostEntry[] Find(String kind) => Entries.Where(e => e.Kind == kind).ToArray();

        /// <summary>Waits until an entry of the kind whose detail contains the text is recorded.</summary>
        public static MacHostEntry WaitFor(String kind, String detailPart = null, Int32 timeoutMilliseconds = 5000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            do
            {
                var entry = Entries.LastOrDefault(e => e.Kind == kind && (detailPart == null || e.Detail.Contains(detailPart)));
                if (entry != null)
                {
                    return entry;
                }

                Thread.Sleep(10);
            }
            while (DateTime.UtcNow < until);

            return null;
        }

        public static void ClearRecord()
        {
            lock (_record)
            {
                _record.Clear();
            }
        }

        // The main thread

        public static Boolean IsMainThread => Thread.CurrentThread == _mainThread;

        public static void BeginInvokeOnMainThread(Action action) => _mainQueue.Add(action);

        public static void InvokeOnMainThread(Action action)
        {
            if (IsMainThread)
            {
                action();
                return;
            }

            Exception exception = null;
            using (var done = new ManualResetEventSlim())
            {
                _mainQueue.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }

            if (exception != null)
            {
                throw exception;
            }
        }

        /// <summary>Waits until the work queued on the main thread so far has run.</summary>
        public static void DrainMainThread() => InvokeOnMainThread(() => { });

        private static void RunMainLoop()
        {
            foreach (var action in _mainQueue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // An exception that reaches the run loop ends a real application; here it is kept.
                    Record("MainThreadException", ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        // The machine's state, as the program reads it

        public static String HostSerialNumber { get; set; } = "C02STANDIN01";

        public static String SystemId { get; set; } = "5E3C0A6B-8F1D-4C2E-9B7A-2D4F6E8A0C1B";

        public static Version OperatingSystemVersion { get; set; } = new Version(14, 5, 0);

        /// <summary>The current keyboard input source's localized name.</summary>
        public static String KeyboardInputSourceName { get; set; } = "U.S.";

        /// <summary>Whether the program is trusted for accessibility (System Settings, Privacy).</summary>
        public static Boolean AccessibilityTrusted { get; set; } = true;

        public static Double MouseX { get; set; } = 400;

        public static Double MouseY { get; set; } = 300;

        /// <summary>The pasteboard's string, null when it holds none.</summary>
        public static String PasteboardString { get; set; }
    }
}
