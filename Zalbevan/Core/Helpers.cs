namespace Zalbevan
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// General helpers: the program's directories, the platform, tasks and events.
    /// The directories can be set by environment variables (ZALBEVAN_DATA_DIRECTORY, ZALBEVAN_TEMP_DIRECTORY,
    /// ZALBEVAN_BINARY_DIRECTORY, ZALBEVAN_COMMON_DATA_DIRECTORY).
    /// </summary>
    public static partial class Helpers
    {
        public const String TempDirectoryVariable = "ZALBEVAN_TEMP_DIRECTORY";

        public const String BinaryDirectoryVariable = "ZALBEVAN_BINARY_DIRECTORY";

        public const String CommonDataDirectoryVariable = "ZALBEVAN_COMMON_DATA_DIRECTORY";

        public const String Quote = "\"";

        public const String LocalhostIPv4 = "127.0.0.1";

        public static readonly Random Random = new Random();

        // Directories

        /// <summary>The user's data directory (settings, profiles, plugins, logs); created if missing.</summary>
        public static String GetZalbevanDataDirectory() => EnsureDirectory(Tracer.GetDataDirectory());

        public static String GetZalbevanTempDirectory()
            => EnsureDirectory(GetEnvironmentDirectory(TempDirectoryVariable) ?? Path.Combine(Path.GetTempPath(), "Zalbevan"));

        /// <summary>Where the program's binaries are.</summary>
        public static String GetZalbevanBinaryDirectory()
            => GetEnvironmentDirectory(BinaryDirectoryVariable) ?? AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>Data shared by all users of the machine (e.g. packages the installer leaves for installation).</summary>
        public static String GetZalbevanCommonDataDirectory()
            => GetEnvironmentDirectory(CommonDataDirectoryVariable) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalbevan");

        // Platform

        public static Boolean IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        /// <summary>The macOS code paths run on every OS but Windows (on Linux over the stand-ins of Apple's frameworks).</summary>
        public static Boolean IsMacintosh() => !IsWindows();

        // Keys of a macOS application bundle's Info.plist.
        public const String ApplicationBundleIconFileKey = "CFBundleIconFile";
        public const String ApplicationBundleNameKey = "CFBundleName";
        public const String ApplicationBundleDisplayNameKey = "CFBundleDisplayName";

        /// <summary>The operating system as plugins name it (the macOS one on every OS but Windows).</summary>
        public static ZalbevanOperatingSystem GetOperatingSystem() => IsWindows() ? ZalbevanOperatingSystem.Windows : ZalbevanOperatingSystem.Mac;

        public static Boolean IsDebugBuild()
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }

        public static Boolean IsDebuggerAttached() => Debugger.IsAttached;

        public static void BreakInDebug()
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        // Values

        public static String NewGuid() => Guid.NewGuid().ToString();

        public static Int64 GetCurrentMilliseconds() => Environment.TickCount64;

        // Tasks

        public static Task StartNewTask(Action action, TaskCreationOptions creationOptions = TaskCreationOptions.None)
            => Task.Factory.StartNew(action, CancellationToken.None, creationOptions, TaskScheduler.Default);

        public static Task StartNewTask(Action action, CancellationToken cancellationToken, TaskCreationOptions creationOptions = TaskCreationOptions.None)
            => Task.Factory.StartNew(action, cancellationToken, creationOptions, TaskScheduler.Default);

        public static Task<T> StartNewTask<T>(Func<T> function, TaskCreationOptions creationOptions = TaskCreationOptions.None)
            => Task.Factory.StartNew(function, CancellationToken.None, creationOptions, TaskScheduler.Default);

        public static void Sleep(Int32 milliseconds) => Thread.Sleep(milliseconds);

        public static void Sleep(TimeSpan timeout) => Thread.Sleep(timeout);

        /// <summary>Sleeps unless cancelled; false if cancelled.</summary>
        public static Boolean Sleep(Int32 milliseconds, CancellationToken cancellationToken) => !cancellationToken.WaitHandle.WaitOne(milliseconds);

        /// <summary>Runs the function; false if it fails or throws.</summary>
        public static Boolean TryExecuteBooleanFunc(Func<Boolean> function)
        {
            try
            {
                return function();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{function.Method.Name} failed");
                return false;
            }
        }

        /// <summary>Runs the function on another thread; false if it fails, throws or is not done within the timeout (seconds, -1 for none).</summary>
        public static Boolean TryExecuteBooleanFunc(Func<Boolean> function, Int32 timeoutSeconds)
        {
            var task = StartNewTask(() => TryExecuteBooleanFunc(function), TaskCreationOptions.LongRunning);
            if (task.Wait(timeoutSeconds < 0 ? Timeout.Infinite : timeoutSeconds * 1000))
            {
                return task.Result;
            }

            Tracer.Error($"{function.Method.Name} did not finish within {timeoutSeconds} s");
            return false;
        }

        public static Boolean TryExecuteAction(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{action.Method.Name} failed");
                return false;
            }
        }

        public static Boolean TryExecuteSafe(Action action) => TryExecuteAction(action);

        public static Boolean TryExecuteSafe<T>(Func<T> function, out T result)
        {
            try
            {
                result = function();
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{function.Method.Name} failed");
                result = default;
                return false;
            }
        }

        // Events

        /// <summary>Raises an event on a thread-pool thread; a handler's exception is logged.</summary>
        public static void BeginInvoke<T>(EventHandler<T> handler, Object sender, T e) => BeginInvokeDelegate(handler, h => ((EventHandler<T>)h)(sender, e));

        public static void BeginInvoke(EventHandler handler, Object sender, EventArgs e) => BeginInvokeDelegate(handler, h => ((EventHandler)h)(sender, e));

        public static void ThreadSafeEventAdd<T>(ref T field, T value)
            where T : Delegate
        {
            T current = field, previous;
            do
            {
                previous = current;
                current = Interlocked.CompareExchange(ref field, (T)Delegate.Combine(previous, value), previous);
            }
            while (current != previous);
        }

        public static void ThreadSafeEventRemove<T>(ref T field, T value)
            where T : Delegate
        {
            T current = field, previous;
            do
            {
                previous = current;
                current = Interlocked.CompareExchange(ref field, (T)Delegate.Remove(previous, value), previous);
            }
            while (current != previous);
        }

        // Processes and memory

        public static Boolean StartProcess(String fileName, String arguments, Boolean waitForExit = false)
        {
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(fileName, arguments ?? "") { UseShellExecute = false }))
                {
                    if (waitForExit)
                    {
                        process?.WaitForExit();
                    }

                    return process != null;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Cannot start '{fileName}' {arguments}");
                return false;
            }
        }

        /// <summary>Ends the process at once (used by the service's crash tests).</summary>
        public static void PerformServiceCrash()
        {
            Tracer.Fatal("Performing service crash on request");
            Environment.FailFast("Service crash requested");
        }

        public static T CreateInstance<T>(params Object[] args) => (T)Activator.CreateInstance(typeof(T), args);

        public static Boolean TryEncodeUtf8String(String text, ref Byte[] bytes)
        {
            try
            {
                bytes = Encoding.UTF8.GetBytes(text);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Cannot encode UTF-8 string");
                return false;
            }
        }

        public static Boolean TryDecodeUtf8String(Byte[] bytes, out String text)
        {
            try
            {
                text = new UTF8Encoding(false, true).GetString(bytes);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Cannot decode UTF-8 string");
                text = null;
                return false;
            }
        }

        private static void BeginInvokeDelegate(Delegate handler, Action<Delegate> invoke)
        {
            if (handler == null)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                foreach (var single in handler.GetInvocationList())
                {
                    try
                    {
                        invoke(single);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, $"Event handler {single.Method.Name} failed");
                    }
                }
            });
        }

        private static String GetEnvironmentDirectory(String variable)
        {
            var directory = Environment.GetEnvironmentVariable(variable);
            return String.IsNullOrEmpty(directory) ? null : directory;
        }

        private static String EnsureDirectory(String directoryPath)
        {
            IoHelpers.EnsureDirectoryExists(directoryPath);
            return directoryPath;
        }
    }
}
