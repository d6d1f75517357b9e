/*
 * Implements the macOS side of the program's native interface: it synthesizes keyboard, mouse and
 * media-key input, finds, activates and stops processes and applications, caches application
 * icons, and reads the clipboard, host identity and plist files. Key events take one of three
 * paths: buffered in keyEvents until SendKeyboardShortcuts posts them, posted at once, or queued
 * on keyEventQueue, whose worker posts and disposes them in order. Modifier keys go through System
 * Events AppleScript rather than key events, and modifierKeyStates records which ones
 * SendKeyboardEvent holds down. Shell work runs through ShellExecute, and icon extraction shares
 * one disk cache guarded by iconCacheLock.
 */
namespace BeldaZo.Native
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Xml.Linq;

    using Microsoft.Win32.SafeHandles;

    using AppKit;
    using CoreGraphics;
    using CoreText;
    using Foundation;
    using ObjCRuntime;
    using ScriptingBridge;

    using Zalbevan;

    using static Zalbevan.Helpers;
    using static Zalbevan.VirtualKeyCodesConverter;

    public class NativeMethodsMac : NSObject, INativeMethods
    {
        private readonly INativeGui nativeGui;
        /// <summary>
        /// Shortcuts buffered by AddKeyboardShortcut. SendKeyboardShortcuts posts them in insertion
        /// order, disposes each one and empties the list. The finalizer disposes any that are still
        /// buffered.
        /// </summary>
        private readonly List<KeyEvent> keyEvents = new List<KeyEvent>();
        /// <summary>
        /// Down/up state of each modifier virtual key as last sent by SendKeyboardEvent. A key with
        /// no entry reads as up. ReleaseAllModKeyPresses clears the whole map.
        /// </summary>
        private readonly Dictionary<VirtualKeyCode, Boolean> modifierKeyStates = new Dictionary<VirtualKeyCode, Boolean>();
        /// <summary>
        /// Worker queue created and started in the constructor. Each enqueued KeyEvent is handed to
        /// ProcessKeyEventQueue, which posts and disposes it. Callers of the press-type methods
        /// therefore return before their event is posted.
        /// </summary>
        private readonly BackgroundQueue<KeyEvent> keyEventQueue;
        /// <summary>
        /// Deepest level below a scan root that the application searches enter. The root is level
        /// 0, and a call made with level 4 returns false without listing its folder.
        /// </summary>
        private const Int32 MaxFolderSearchLevel = 3;

        /// <summary>
        /// Key types placed in the upper 16 bits of the system-defined event built by
        /// MultimediaKeyPress. The two NX_KEYTYPE_ entries are aliases with the same values as
        /// BRIGHTNESS_UP and BRIGHTNESS_DOWN.
        /// </summary>
        public enum NX_KEYTYPE
        {
            SOUND_UP       = 0,
            SOUND_DOWN     = 1,
            BRIGHTNESS_UP  = 2,
            BRIGHTNESS_DOWN = 3,
            MUTE            = 7,
            PLAY            = 16,
            NEXT            = 17,
            PREVIOUS        = 18,
            ILLUMINATION_UP   = 21,
            ILLUMINATION_DOWN = 22,
            NX_KEYTYPE_BRIGHTNESS_UP = BRIGHTNESS_UP,
            NX_KEYTYPE_BRIGHTNESS_DOWN = BRIGHTNESS_DOWN,
        };

        /// <summary>
        /// Looks up an I/O Registry entry by path. GetHostIdStatic passes 0 as the port and treats
        /// a 0 result as not found.
        /// </summary>
        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IORegistryEntryFromPath")]
        private static extern UInt32 IORegistryEntryFromPath(UInt32 mainPort, String path);

        /// <summary>
        /// Returns a Core Foundation object for the property named by key, or zero when the entry
        /// has no such property. GetHostIdStatic reads the result as a string.
        /// </summary>
        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IORegistryEntryCreateCFProperty")]
        private static extern IntPtr IORegistryEntryCreateCFProperty(
            UInt32 entry, IntPtr key, IntPtr allocator, UInt32 options);

        /// <summary>
        /// Disposed only by the finalizer.
        /// </summary>
        private readonly TemporaryDirectory temporaryDirectory = new TemporaryDirectory();

        /// <summary>
        /// Folder of cached icon PNGs, one per bundle identifier. GetIconFilePath creates it on
        /// demand and ClearApplicationIconsCache deletes it.
        /// </summary>
        private readonly String iconCacheDirectoryPath;

        /// <summary>
        /// Info.plist keys built once as NSString, so each dictionary lookup in GetApplication and
        /// TryCacheApplicationIcon reuses the same objects.
        /// </summary>
        private readonly NSString iconFileKey;

        private readonly NSString bundleNameKey;

        private readonly NSString bundleDisplayNameKey;

        /// <summary>
        /// Serializes the cache-file test, the copy and the load in TryGetApplicationIcon and
        /// TryCacheApplicationIcon. C# locks are re-entrant, so TryCacheApplicationIcon can take
        /// this lock again when it is called from inside TryGetApplicationIcon.
        /// </summary>
        private readonly Object iconCacheLock = new Object();

        public NativeMethodsMac(INativeGui nativeGui = null)
        {
            this.nativeGui = nativeGui;

            // Icons are cached under a Temp folder of the program's temp directory, not in
            // temporaryDirectory.
            this.iconCacheDirectoryPath = Path.Combine(Zalbevan.Helpers.GetZalbevanTempDirectory(), "Temp");
            this.iconFileKey = new NSString(ApplicationBundleIconFileKey);
            this.bundleNameKey = new NSString(ApplicationBundleNameKey);
            this.bundleDisplayNameKey = new NSString(ApplicationBundleDisplayNameKey);
            // The queue starts here, so press-type events can be enqueued as soon as the object
            // exists.
            this.keyEventQueue = new BackgroundQueue<KeyEvent>(this.ProcessKeyEventQueue, "Keyboard queue");
            this.keyEventQueue.Start();
        }

        #region Process management

        /// <summary>
        /// Kills the process at once, without asking it to close. A missing process id or a refused
        /// kill throws inside the try and is only traced.
        /// </summary>
        public void KillProcess(Int32 processId)
        {
            try
            {
                Process.GetProcessById(processId).Kill();
            }
            catch (Exception ex)
            {
                Tracer.Trace($"Failed to kill a process with Id={processId}", ex);
            }
        }

        /// <summary>
        /// Asks the process to close its main window and then may wait. A timeout of 0 returns true
        /// as soon as the request is accepted, without waiting. A positive timeout returns whether
        /// the process exited in time. Any exception, such as an unknown process id, yields false.
        /// </summary>
        public Boolean ExitProcess(Int32 processId, Int32 timeoutInMiliseconds = 0)
        {
            try
            {
                var process = Process.GetProcessById(processId);
                // CloseMainWindow returns false when the process has no main window or the request
                // could not be sent. Nothing is waited for in that case.
                if (!process.CloseMainWindow())
                {
                    Tracer.Trace($"Failed to close a process with Id={processId}");
                    return false;
                }
                if (timeoutInMiliseconds == 0)
                {
                    return true;
                }
                var result = process.WaitForExit(timeoutInMiliseconds);
                if (!result)
                {
                    Tracer.Trace($"Failed to close a process with Id={processId} within timeout={timeoutInMiliseconds}ms");
                }
                return result;
            }
            catch (Exception ex)
            {
                Tracer.Trace($"Failed to close a process with Id={processId}", ex);
                return false;
            }
        }

        #endregion

        #region Keyboard management

        /// <summary>
        /// Buffers a shortcut for a later SendKeyboardShortcuts call. An uppercase letter is
        /// lowered and Shift is added. For example, 'A' with Control becomes 'a' with Control|Shift
        /// before KeyboardExtensions maps it to a virtual key.
        /// </summary>
        public void AddKeyboardShortcut(Char keyChar, ModifierKey modifierKeys = ModifierKey.None)
        {
            var c = Char.ToLower(keyChar);
            if (c != keyChar)
            {
                modifierKeys |= ModifierKey.Shift;
            }
            var keyboardKey = KeyboardExtensions.GetKeyboardKey(c, modifierKeys);
            this.keyEvents.Add(new KeyEvent(keyboardKey.VirtualKeyCode, keyboardKey.ModifierKey));
        }

        /// <summary>
        /// Buffers the key as given. Nothing is posted until SendKeyboardShortcuts runs.
        /// </summary>
        public void AddKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None)
        {
            this.keyEvents.Add(new KeyEvent(virtualKeyCode, modifierKeys));
        }

        /// <summary>
        /// Opens the config tool bundle, found relative to the working directory, through a login
        /// bash shell. The arguments string goes into the command unquoted, so the shell splits it
        /// into words at spaces. A non-zero exit code logs stderr.
        /// </summary>
        public void LaunchConfigTool(String arguments)
        {
            try
            {
                var appPath = "Zalbevan Config.app";
                var exitCode = this.ShellExecute($"open './{appPath}' --args {arguments}", out var stdout, out var stderr);
                if (exitCode != 0)
                {
                    Tracer.Trace($"LaunchConfiTool error: {stderr}", TraceType.Error);
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace("LaunchConfiTool error: " + ex.ToString());
            }
        }

        public void LaunchTroubleShooter()
        {
            // The troubleshooter executable is looked up in a bundle beside the directory that
            // holds the program's binary directory.
            StartProcess(Path.Combine(Path.GetDirectoryName(GetZalbevanBinaryDirectory()), "LpDeviceTroubleShooter.app", "Contents/MacOS/LpDeviceTroubleShooter"), "", true);
        }

        /// <summary>
        /// Builds a zip on the desktop named with Tracer's date-time text. It first zips the whole
        /// logs directory, then adds the plugin and service log files to that same archive, so the
        /// archive must exist before the second call.
        /// </summary>
        public void ZipLogFilesToDesktop()
        {
            var desktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // Path.Combine with one argument returns it unchanged, so the zip goes straight onto
            // the desktop.
            var folder = Path.Combine(desktopDirectory);
            var sourceDirectory = Zalbevan.Helpers.GetZalbevanDataDirectory();

            var files = new[]
            {
                Path.Combine(sourceDirectory, Tracer.PluginFileName),
                Path.Combine(sourceDirectory, Tracer.ServiceFileName)
            };

            var directoryPath = Path.Combine(sourceDirectory, Tracer.LogsDirectoryName);
            var zipFilePath = Path.Combine(folder, $"device-diagnostics-{Tracer.GetDateTime()}.zip");

            ZipHelpers.ZipDirectory(zipFilePath, directoryPath, true);

            ZipHelpers.AddFilesToExistingZipArchive(zipFilePath, files);
        }

        public void ReleaseAllModKeyPresses()
        {
            // Sends key up for all four modifiers whatever their state, and clears
            // modifierKeyStates, so keys recorded as down through SendKeyboardEvent are recorded
            // as up again.
            this.HoldModifierKey(ModifierKey.Shift | ModifierKey.Control | ModifierKey.Alt | ModifierKey.Meta, false);
            this.modifierKeyStates.Clear();
        }

        /// <summary>
        /// Compiles and runs the script in-process with NSAppleScript. The result text and any
        /// error dictionary are traced, never returned.
        /// </summary>
        [Obsolete]
        public void RunAppleScript(String script)
        {
            try
            {
                // Create a run AppleScript
                var appleScript = new NSAppleScript(script);
                var result = appleScript.ExecuteAndReturnError(out var errorInfo);
                Tracer.Trace("NativeMethodsMac.RunAppleScript - Result: " + result?.StringValue + " Errors: " + errorInfo?.ToString());
            }
            catch (Exception ex)
            {
                Tracer.Trace("NativeMethodsMac.RunAppleScript - Error: " + ex.ToString(), TraceType.Error);
            }
        }

        /// <summary>
        /// Presses or releases every modifier named in the flags with one System Events
        /// AppleScript. For Control|Shift with isPressed true, the script body is 'key down
        /// control' followed by 'key down shift'. A failed run is only logged.
        /// </summary>
        public void HoldModifierKey(ModifierKey modifierKey, Boolean isPressed)
        {
            // None names no key and would give a script with an empty tell block.
            if (modifierKey == ModifierKey.None)
            {
                Tracer.Warning("The specified modifierKey is not supported for HoldModifierKey");
                return;
            }

            var isPressedAppleScript = isPressed ? "down" : "up";

            var sb = new StringBuilder();
            sb.AppendLine("tell application \"System Events\"");
            foreach (var key in this.ModifierKeysToAppleScriptStrings(modifierKey))
            {
                sb.AppendLine($"key {isPressedAppleScript} {key}");
            }
            sb.AppendLine("end tell");
            var appleScript = sb.ToString();

            if (!AppleScript.TryRun(appleScript))
            {
                Tracer.Warning($"HoldModifierKey AppleScript execution failed: {appleScript}");
            }
        }

        /// <summary>
        /// Yields one AppleScript key name for each flag that is set, always in the order control,
        /// option, shift, command. Alt maps to option and Meta to command.
        /// </summary>
        private IEnumerable<String> ModifierKeysToAppleScriptStrings(ModifierKey modifierKey)
        {
            if (modifierKey.HasFlag(ModifierKey.Control))
            {
                yield return "control";
            }

            if (modifierKey.HasFlag(ModifierKey.Alt))
            {
                yield return "option";
            }

            if (modifierKey.HasFlag(ModifierKey.Shift))
            {
                yield return "shift";
            }

            if (modifierKey.HasFlag(ModifierKey.Meta))
            {
                yield return "command";
            }
        }

        [Obsolete]
        public void HoldModifierKey(VirtualKeyCode virtualKeyCode, Boolean isPressed)
        {
            var virtualKeyAppleScriptString = this.VirtualKeyCodeModifierToAppleScriptString(virtualKeyCode);
            var isPressedAppleScript = isPressed ? "down" : "up";
            if (!AppleScript.TryRun("tell application \"System Events\" to key " + virtualKeyAppleScriptString + " " + isPressedAppleScript))
            {
                Tracer.Warning($"Failed execute AppleScript \"tell application \"System Events\" to key {virtualKeyAppleScriptString} {isPressedAppleScript}\"");
            }
        }

        [Obsolete]
        public String VirtualKeyCodeModifierToAppleScriptString(VirtualKeyCode virtualKeyCode)
        {
            switch (virtualKeyCode)
            {
                case VirtualKeyCode.Control:
                case VirtualKeyCode.LeftControl:
                case VirtualKeyCode.RightControl:
                    return "control";

                case VirtualKeyCode.Shift:
                case VirtualKeyCode.LeftShift:
                case VirtualKeyCode.RightShift:
                    return "shift";

                case VirtualKeyCode.Menu:
                case VirtualKeyCode.LeftMenu:
                case VirtualKeyCode.RightMenu:
                    return "option";

                case VirtualKeyCode.LeftWindows:
                case VirtualKeyCode.RightWindows:
                    return "command";

                default:
                    return "";
            }
        }

        /// <summary>
        /// Runs command through '/bin/bash -l -c', so a login shell reads its profile first and the
        /// whole string is parsed as shell syntax. Returns the exit status along with all of stdout
        /// and stderr as text. When launching or reading throws, both outputs are null and the
        /// result is 1.
        /// </summary>
        public Int32 ShellExecute(String command, out String stdout, out String stderr)
        {
            Int32 exitCode;
            try
            {
                // Create the process
#pragma warning disable CA1416
                using var task = new NSTask
                {
                    LaunchPath = "/bin/bash",
                    Arguments = new[] { "-l", "-c", command }
                };

                // Setup output
                using var outputPipe = new NSPipe();
                using var errorPipe = new NSPipe();
                task.StandardOutput = outputPipe;
                task.StandardError = errorPipe;

                // Start the process, read both outputs to their end while it runs (a child that
                // fills a pipe waits for it to be read), and wait for exit
                task.Launch();
                // stderr is drained on a pool task while this thread drains stdout. Waiting on
                // Result then blocks until the child closes stderr.
                var stderrRead = System.Threading.Tasks.Task.Run(() => errorPipe.ReadHandle.ReadDataToEndOfFile().ToString());
                stdout = outputPipe.ReadHandle.ReadDataToEndOfFile().ToString();
                stderr = stderrRead.Result;
                // Both pipes have reached end of file by now, so this wait only collects the exit
                // status.
                task.WaitUntilExit();

                // Cleanup
                outputPipe.ReadHandle.CloseFile();
                errorPipe.WriteHandle.CloseFile();
                outputPipe.WriteHandle.CloseFile();
                errorPipe.ReadHandle.CloseFile();

                // Exit code of the process
                exitCode = task.TerminationStatus;
#pragma warning restore CA1416
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "ShellExecute");

                stdout = null;
                stderr = null;
                exitCode = 1;
            }

            return exitCode;
        }

        #region Keyboard layout

        /// <summary>
        /// Converts the current macOS layout id to a Windows layout id through the CSV mapping.
        /// When no mapping is found it logs a warning and still returns whatever the converter left
        /// in the out value.
        /// </summary>
        public Int32 GetKeyboardLayout()
        {
            var keyboardLayoutId = KeyboardLayout.CurrentKeyboardLayout;
            if (!TryConvertMacLayoutIdToWinLayoutId(keyboardLayoutId, out var winKeyboardLayoutId))
            {
                Tracer.Warning("Error retrieving winKeyboardLayoutId for macOS-KeyboardLayoutId = " + keyboardLayoutId + " (see CSV mapping file)");
            }
            return winKeyboardLayoutId;
        }

        /// <summary>
        /// Changes nothing and reports success.
        /// </summary>
        [Obsolete]
        public Boolean ChangeKeyboardLayout(Int32 keyboardLayoutId)
        {
            return true;
        }

        /// <summary>
        /// Reports the current layout as the previous one and returns success, without changing
        /// anything.
        /// </summary>
        [Obsolete]
        public Boolean TryChangeKeyboardLayout(Int32 keyboardLayoutId, out Int32 previousNativeKeyboardLayoutId)
        {
            previousNativeKeyboardLayoutId = this.GetKeyboardLayout();
            return true;
        }

        [Obsolete]
        public Boolean ChangeNativeKeyboardLayout(Int32 nativeKeyboardLayoutId)
        {
            return true;
        }

        #endregion

        /// <summary>
        /// Passes layout 0, which SendKeyboardShortcutAsNativeKeyboard replaces with the current
        /// layout because 0 &lt;= 1. It also passes default settings.
        /// </summary>
        [Obsolete]
        public Boolean SendKeyboardShortcut(Char c, ModifierKey modifierKeys, Int32 keyboardLayoutId)
        {
            return this.SendKeyboardShortcut(c, modifierKeys, 0, new KeyboardShortcutSettings());
        }

        /// <summary>
        /// Maps the character to a virtual key by its US key position only, and Shift is not added.
        /// So '!' sends the One key with just the given modifiers. An unmapped character yields
        /// None, which sends the modifiers alone.
        /// </summary>
        public Boolean SendKeyboardShortcut(Char c, ModifierKey modifierKeys, Int32 keyboardLayoutId, KeyboardShortcutSettings keyboardShortcutSettings)
        {
            var virtualKeyCode = this.GetVirtualKeyCode(c);
            return this.SendKeyboardShortcutAsNativeKeyboard(virtualKeyCode, modifierKeys, keyboardLayoutId, keyboardShortcutSettings);
        }

        [Obsolete]
        public Boolean SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId)
        {
            return this.SendKeyboardShortcutAsNativeKeyboard(virtualKeyCode, modifierKeys, keyboardLayoutId);
        }

        public Boolean SendKeyboardShortcutAsNativeKeyboard(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId)
        {
            return this.SendKeyboardShortcutAsNativeKeyboard(virtualKeyCode, modifierKeys, keyboardLayoutId, new KeyboardShortcutSettings());
        }

        /// <summary>
        /// Any layout id of 1 or less is replaced by the current layout before queuing. With a real
        /// key, the press is queued as one KeyPress event. With None, the modifiers alone are
        /// pressed, held for the settings' delay and released through AppleScript, which blocks the
        /// caller for that delay. The result is always true.
        /// </summary>
        public Boolean SendKeyboardShortcutAsNativeKeyboard(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId, KeyboardShortcutSettings keyboardShortcutSettings)
        {
            if (keyboardLayoutId <= 1)
            {
                keyboardLayoutId = this.GetKeyboardLayout();
            }

            if (virtualKeyCode != VirtualKeyCode.None)
            {
                this.SendKeyboardShortcutWithPressType(virtualKeyCode, modifierKeys, keyboardLayoutId, PressType.KeyPress, keyboardShortcutSettings);
            }
            else
            {
                this.HoldModifierKey(modifierKeys, true);
                Thread.Sleep(keyboardShortcutSettings.DelayBetweenKeyDownAndUp);
                this.HoldModifierKey(modifierKeys, false);
            }
            return true;
        }

        /// <summary>
        /// Uses the same layout rule as SendKeyboardShortcutAsNativeKeyboard but sends only the
        /// down or the up half. With None, the modifiers are pressed or released by AppleScript and
        /// stay that way until a later call.
        /// </summary>
        public Boolean SendKeyboardEventAsNativeKeyboard(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId, Boolean isPressed)
        {
            if (keyboardLayoutId <= 1)
            {
                keyboardLayoutId = GetKeyboardLayout();
            }
            if (virtualKeyCode != VirtualKeyCode.None)
            {
                this.SendKeyboardShortcutWithPressType(virtualKeyCode, modifierKeys, keyboardLayoutId, isPressed ? PressType.KeyDown : PressType.KeyUp);
            }
            else
            {
                this.HoldModifierKey(modifierKeys, isPressed);
            }

            return true;
        }

        /// <summary>
        /// Lowers an uppercase letter and adds Shift, so 'Q' is sent as 'q' with Shift.
        /// KeyboardExtensions picks the virtual key, and the event is posted at once rather than
        /// queued.
        /// </summary>
        public void SendKeyboardShortcut(Char keyChar, ModifierKey modifierKeys = ModifierKey.None)
        {
            var isUpper = Char.IsUpper(keyChar);
            if (isUpper)
            {
                keyChar = Char.ToLower(keyChar);
                modifierKeys |= ModifierKey.Shift;
            }

            var keyboardKey = KeyboardExtensions.GetKeyboardKey(keyChar, modifierKeys);

            this.SendKeyboardShortcut(keyboardKey);
        }

        /// <summary>
        /// Media keys become system-defined media-key events and ignore modifierKeys. Any other
        /// key, MediaStop included, is posted at once as a normal key event.
        /// </summary>
        public void SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None)
        {
            switch (virtualKeyCode)
            {
                // Multimedia keys handled by SendMultimediaKey().
                case VirtualKeyCode.VolumeUp:
                    this.SendMultimediaKey(NX_KEYTYPE.SOUND_UP);
                    break;
                case VirtualKeyCode.VolumeDown:
                    this.SendMultimediaKey(NX_KEYTYPE.SOUND_DOWN);
                    break;
                case VirtualKeyCode.VolumeMute:
                    this.SendMultimediaKey(NX_KEYTYPE.MUTE);
                    break;
                case VirtualKeyCode.MediaPlayPause:
                    this.SendMultimediaKey(NX_KEYTYPE.PLAY);
                    break;
                case VirtualKeyCode.MediaNextTrack:
                    this.SendMultimediaKey(NX_KEYTYPE.NEXT);
                    break;
                case VirtualKeyCode.MediaPrevTrack:
                    this.SendMultimediaKey(NX_KEYTYPE.PREVIOUS);
                    break;
                default:
                    this.SendKeyboardShortcut(new KeyboardKey(virtualKeyCode, modifierKeys));
                    break;
            }
        }

        /// <summary>
        /// Posts synchronously on the calling thread. The using block disposes the event right
        /// after posting.
        /// </summary>
        public void SendKeyboardShortcut(KeyboardKey key)
        {
            using (var keyEvent = new KeyEvent(key.VirtualKeyCode, key.ModifierKey))
            {
                keyEvent.Post();
            }
        }

        /// <summary>
        /// Runs on the queue's worker for each enqueued event, so events are posted in the order
        /// they were queued. The queue owns each event, and this method disposes it after posting.
        /// </summary>
        private void ProcessKeyEventQueue(KeyEvent keyEvent)
        {
            keyEvent.Post();
            keyEvent.Dispose();
        }

        /// <summary>
        /// Passes layout 0 through unchanged. Unlike the AsNativeKeyboard methods, this path does
        /// not replace it with the current layout.
        /// </summary>
        [Obsolete]
        public void SendKeyboardShortcutWithPressType(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, PressType pressType)
        {
            this.SendKeyboardShortcutWithPressType(virtualKeyCode, modifierKeys, 0, pressType, new KeyboardShortcutSettings());
        }

        public void SendKeyboardShortcutWithPressType(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId, PressType pressType)
        {
            this.SendKeyboardShortcutWithPressType(virtualKeyCode, modifierKeys, keyboardLayoutId, pressType, new KeyboardShortcutSettings());
        }

        /// <summary>
        /// Used by SendKeyboardShortcuts for buffered events. After this call the event is disposed
        /// but stays in keyEvents until the list is cleared.
        /// </summary>
        private void SendKeyboardShortcut(KeyEvent keyEvent)
        {
            keyEvent.Post();
            keyEvent.Dispose();
        }

        /// <summary>
        /// Only enqueues the event. ProcessKeyEventQueue posts and disposes the KeyEvent later, so
        /// no caller holds a reference to it.
        /// </summary>
        public void SendKeyboardShortcutWithPressType(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId, PressType pressType, KeyboardShortcutSettings keyboardShortcutSettings)
        {
            this.keyEventQueue.Enqueue(new KeyEvent(virtualKeyCode, modifierKeys, keyboardLayoutId, pressType, keyboardShortcutSettings));
        }

        public void SendKeyboardShortcut(String shortcut, ModifierKey modifierKeys)
        {
        }

        /// <summary>
        /// Only logs an error; nothing is typed.
        /// </summary>
        public void SendKeyboardShortcut(String shortcut, CultureInfo cultureInfo)
        {
            Tracer.Error("SendKeyboardShortcut with CultureInfo not supported on macOS");
        }

        /// <summary>
        /// Send character event to active window.
        /// </summary>
        /// <param name="c">Character.</param>
        public void SendChar(Char c)
        {
            this.SendString(c.ToString());
        }

        /// <summary>
        /// Send string to active window.
        /// </summary>
        /// <param name="text">String to send.</param>
        public void SendString(String text)
        {
            if (String.IsNullOrEmpty(text))
            {
                Tracer.Warning("NativeMethodsMac.SendString: null or empty test");
                return;
            }

            // All characters share one event source tied to the HID system state. For each
            // character, one key-down event is created with its Unicode text set to that character
            // and posted at the HID tap. For "hi", two events are posted.
            using (var source = new CGEventSource(CoreGraphics.CGEventSourceStateID.HidSystem))
            {
                foreach (var character in text)
                {
                    using (var keyDownEvent = new CGEvent(source, 0x01, true))
                    {
                        keyDownEvent.SetUnicodeString(character.ToString());
                        CGEvent.Post(keyDownEvent, CoreGraphics.CGEventTapLocation.HID);
                    }
                }
            }
        }

        /// <summary>
        /// Posts every buffered shortcut in insertion order and then empties the buffer, so each
        /// one is sent exactly once.
        /// </summary>
        public void SendKeyboardShortcuts()
        {
            foreach (var keyEvent in this.keyEvents)
            {
                this.SendKeyboardShortcut(keyEvent);
            }
            this.keyEvents.Clear();
        }

        /// <summary>
        /// Letters match in either case, so 'a' and 'A' both give A. Shifted symbols share the key
        /// of their unshifted partner on a US layout, so '!' gives One and '{' gives
        /// OemOpenBrackets. The first match wins; anything else logs a warning and returns None.
        /// </summary>
        private VirtualKeyCode GetVirtualKeyCode(Char c)
        {
            if (c.EqualsNoCase('0')) return VirtualKeyCode.Zero;
            if (c.EqualsNoCase('1')) return VirtualKeyCode.One;
            if (c.EqualsNoCase('2')) return VirtualKeyCode.Two;
            if (c.EqualsNoCase('3')) return VirtualKeyCode.Three;
            if (c.EqualsNoCase('4')) return VirtualKeyCode.Four;
            if (c.EqualsNoCase('5')) return VirtualKeyCode.Five;
            if (c.EqualsNoCase('6')) return VirtualKeyCode.Six;
            if (c.EqualsNoCase('7')) return VirtualKeyCode.Seven;
            if (c.EqualsNoCase('8')) return VirtualKeyCode.Eight;
            if (c.EqualsNoCase('9')) return VirtualKeyCode.Nine;
            if (c.EqualsNoCase('A')) return VirtualKeyCode.A;
            if (c.EqualsNoCase('B')) return VirtualKeyCode.B;
            if (c.EqualsNoCase('C')) return VirtualKeyCode.C;
            if (c.EqualsNoCase('D')) return VirtualKeyCode.D;
            if (c.EqualsNoCase('E')) return VirtualKeyCode.E;
            if (c.EqualsNoCase('F')) return VirtualKeyCode.F;
            if (c.EqualsNoCase('G')) return VirtualKeyCode.G;
            if (c.EqualsNoCase('H')) return VirtualKeyCode.H;
            if (c.EqualsNoCase('I')) return VirtualKeyCode.I;
            if (c.EqualsNoCase('J')) return VirtualKeyCode.J;
            if (c.EqualsNoCase('K')) return VirtualKeyCode.K;
            if (c.EqualsNoCase('L')) return VirtualKeyCode.L;
            if (c.EqualsNoCase('M')) return VirtualKeyCode.M;
            if (c.EqualsNoCase('N')) return VirtualKeyCode.N;
            if (c.EqualsNoCase('O')) return VirtualKeyCode.O;
            if (c.EqualsNoCase('P')) return VirtualKeyCode.P;
            if (c.EqualsNoCase('Q')) return VirtualKeyCode.Q;
            if (c.EqualsNoCase('R')) return VirtualKeyCode.R;
            if (c.EqualsNoCase('S')) return VirtualKeyCode.S;
            if (c.EqualsNoCase('T')) return VirtualKeyCode.T;
            if (c.EqualsNoCase('U')) return VirtualKeyCode.U;
            if (c.EqualsNoCase('V')) return VirtualKeyCode.V;
            if (c.EqualsNoCase('W')) return VirtualKeyCode.W;
            if (c.EqualsNoCase('X')) return VirtualKeyCode.X;
            if (c.EqualsNoCase('Y')) return VirtualKeyCode.Y;
            if (c.EqualsNoCase('Z')) return VirtualKeyCode.Z;

            if (c.EqualsNoCase(' ')) return VirtualKeyCode.Space;
            if (c.EqualsNoCase('!')) return VirtualKeyCode.One;
            if (c.EqualsNoCase('@')) return VirtualKeyCode.Two;
            if (c.EqualsNoCase('#')) return VirtualKeyCode.Three;
            if (c.EqualsNoCase('$')) return VirtualKeyCode.Four;
            if (c.EqualsNoCase('%')) return VirtualKeyCode.Five;
            if (c.EqualsNoCase('^')) return VirtualKeyCode.Six;
            if (c.EqualsNoCase('&')) return VirtualKeyCode.Seven;
            if (c.EqualsNoCase('*')) return VirtualKeyCode.Eight;
            if (c.EqualsNoCase('(')) return VirtualKeyCode.Nine;
            if (c.EqualsNoCase(')')) return VirtualKeyCode.Zero;
            if (c.EqualsNoCase('-')) return VirtualKeyCode.OemHyphen;
            if (c.EqualsNoCase('_')) return VirtualKeyCode.OemHyphen;
            if (c.EqualsNoCase('=')) return VirtualKeyCode.Oemplus;
            if (c.EqualsNoCase('+')) return VirtualKeyCode.Oemplus;
            if (c.EqualsNoCase('[')) return VirtualKeyCode.OemOpenBrackets;
            if (c.EqualsNoCase('{')) return VirtualKeyCode.OemOpenBrackets;
            if (c.EqualsNoCase(']')) return VirtualKeyCode.OemCloseBrackets;
            if (c.EqualsNoCase('}')) return VirtualKeyCode.OemCloseBrackets;
            if (c.EqualsNoCase('\\')) return VirtualKeyCode.OemBackslash;
            if (c.EqualsNoCase('|')) return VirtualKeyCode.OemBackslash;
            if (c.EqualsNoCase(';')) return VirtualKeyCode.Oem1;
            if (c.EqualsNoCase(':')) return VirtualKeyCode.Oem1;
            if (c.EqualsNoCase('"')) return VirtualKeyCode.OemQuotes;
            if (c.EqualsNoCase('\'')) return VirtualKeyCode.OemQuotes;
            if (c.EqualsNoCase(',')) return VirtualKeyCode.Oemcomma;
            if (c.EqualsNoCase('<')) return VirtualKeyCode.Oemcomma;
            if (c.EqualsNoCase('.')) return VirtualKeyCode.OemPeriod;
            if (c.EqualsNoCase('>')) return VirtualKeyCode.OemPeriod;
            if (c.EqualsNoCase('/')) return VirtualKeyCode.OemQuestion;
            if (c.EqualsNoCase('?')) return VirtualKeyCode.OemQuestion;
            if (c.EqualsNoCase('`')) return VirtualKeyCode.Oemtilde;
            if (c.EqualsNoCase('~')) return VirtualKeyCode.Oemtilde;

            Tracer.Warning("ERROR: GetVirtualKeyCode: Unsupported char '" + c + "', Virtual key code returned is there for None.");

            return VirtualKeyCode.None;
        }

        /// <summary>
        /// MediaStop counts as a media key here, but SendKeyboardEvent has no case for it and drops
        /// its press.
        /// </summary>
        private Boolean IsVirtualKeyMultimediaKey(VirtualKeyCode virtualKeyCode)
        {
            return virtualKeyCode is VirtualKeyCode.VolumeMute or
                                     VirtualKeyCode.VolumeDown or
                                     VirtualKeyCode.VolumeUp or
                                     VirtualKeyCode.MediaPlayPause or
                                     VirtualKeyCode.MediaStop or
                                     VirtualKeyCode.MediaNextTrack or
                                     VirtualKeyCode.MediaPrevTrack;
        }

        /// <summary>
        /// CapsLock counts as a modifier here, so SendKeyboardEvent routes it through
        /// modifierKeyStates and the AppleScript path.
        /// </summary>
        private Boolean IsVirtualKeyCodeModifierKey(VirtualKeyCode virtualKeyCode)
        {
            return virtualKeyCode is VirtualKeyCode.Shift or
                                     VirtualKeyCode.LeftShift or
                                     VirtualKeyCode.RightShift or
                                     VirtualKeyCode.Control or
                                     VirtualKeyCode.CapsLock or
                                     VirtualKeyCode.LeftControl or
                                     VirtualKeyCode.RightControl or
                                     VirtualKeyCode.Menu or
                                     VirtualKeyCode.LeftMenu or
                                     VirtualKeyCode.RightMenu or
                                     VirtualKeyCode.LeftWindows or
                                     VirtualKeyCode.RightWindows;
        }

        /// <summary>
        /// Both the press and the release are built and posted on the main thread, asynchronously,
        /// so the call returns before the key is sent.
        /// </summary>
        public void SendMultimediaKey(NX_KEYTYPE key)
        {
            this.RunOnMainThreadAsync(() =>
             {
                 this.MultimediaKeyPress((UInt32)key, true);
                 this.MultimediaKeyPress((UInt32)key, false);
             });
        }

        /// <summary>
        /// Builds a system-defined AppKit event of the auxiliary control buttons subtype, with
        /// data2 set to -1, and posts its CoreGraphics form at the HID tap.
        /// </summary>
        private void MultimediaKeyPress(UInt32 key, Boolean isDown)
        {
            const UInt32 NX_KEYDOWN = 0xa00;
            const UInt32 NX_KEYUP   = 0xb00;
            const Int16 NX_SUBTYPE_AUX_CONTROL_BUTTONS = 8;

            var flags = (NSEventModifierMask)(isDown ? NX_KEYDOWN : NX_KEYUP);
            // data1 puts the key type in the upper 16 bits and the down/up code in the low bits.
            // For example, PLAY (16) pressed gives (16 << 16) | 0xa00 = 0x100A00. The same down/up
            // code is also used as the modifier flags.
            var data1 = (IntPtr)((key << 0x10) | (isDown ? NX_KEYDOWN : NX_KEYUP));

            var evt = NSEvent.OtherEvent(
                NSEventType.SystemDefined,
                new CGPoint(0, 0),
                flags,
                0,
                IntPtr.Zero,
                null, NX_SUBTYPE_AUX_CONTROL_BUTTONS,
                data1,
                new IntPtr(-1)).CGEvent;

            NativeMac.CGEventPost(CGEventTapLocation.HID, evt);
        }

        /// <summary>
        /// Routes one key transition by kind. A media-key press becomes a media-key event. A
        /// modifier is pressed or released through AppleScript only when its recorded state
        /// changes. Other keys, and a media-key release, are queued as KeyDown or KeyUp with layout
        /// 0.
        /// </summary>
        public void SendKeyboardEvent(Boolean isPressed, VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None)
        {
            if (this.IsVirtualKeyMultimediaKey(virtualKeyCode) && isPressed)
            {
                switch (virtualKeyCode)
                {
                    // Unmapped keys.
                    default:
                        return;

                    // Multimedia keys mapped to Mac function keys.
                    case VirtualKeyCode.VolumeUp:
                        this.SendMultimediaKey(NX_KEYTYPE.SOUND_UP);
                        break;
                    case VirtualKeyCode.VolumeDown:
                        this.SendMultimediaKey(NX_KEYTYPE.SOUND_DOWN);
                        break;
                    case VirtualKeyCode.VolumeMute:
                        this.SendMultimediaKey(NX_KEYTYPE.MUTE);
                        break;
                    case VirtualKeyCode.MediaPlayPause:
                        this.SendMultimediaKey(NX_KEYTYPE.PLAY);
                        break;
                    case VirtualKeyCode.MediaNextTrack:
                        this.SendMultimediaKey(NX_KEYTYPE.NEXT);
                        break;
                    case VirtualKeyCode.MediaPrevTrack:
                        this.SendMultimediaKey(NX_KEYTYPE.PREVIOUS);
                        break;
                }
            }
            else if (this.IsVirtualKeyCodeModifierKey(virtualKeyCode))
            {
                // Modifier keys must be sent only by calling NativeMethodsMac.HoldModifierKey()
                // and NOT by sending a key event.
                this.modifierKeyStates.TryGetValue(virtualKeyCode, out var keyDown);
                // A second press while the key is recorded as down, or a release while it is up,
                // sends nothing. For example, two presses of LeftShift send one key-down, and a
                // release then sends one key-up.
                if (!isPressed && keyDown)
                {
                    this.modifierKeyStates[virtualKeyCode] = false;
                    this.HoldModifierKey(virtualKeyCode, false);
                }
                else if (isPressed && !keyDown)
                {
                    this.modifierKeyStates[virtualKeyCode] = true;
                    this.HoldModifierKey(virtualKeyCode, true);
                }
            }
            else
            {
                if (isPressed)
                {
                    // Uses the obsolete overload, which queues the event with layout 0.
                    this.SendKeyboardShortcutWithPressType(virtualKeyCode, modifierKeys, PressType.KeyDown);
                }
                else
                {
                    this.SendKeyboardShortcutWithPressType(virtualKeyCode, modifierKeys, PressType.KeyUp);
                }
            }
        }

        #endregion

        #region Mouse management

        /// <summary>
        /// Buttons other than left, right and middle fall back to the left button.
        /// </summary>
        private CGMouseButton GetCGMouseButton(MouseButton mouseButton)
        {
            return mouseButton switch
            {
                MouseButton.LeftButton => CGMouseButton.Left,
                MouseButton.RightButton => CGMouseButton.Right,
                MouseButton.MiddleButton => CGMouseButton.Center,
                _ => CGMouseButton.Left
            };
        }

        /// <summary>
        /// Returns the down and up event types for the button as a pair. Other buttons fall back to
        /// the left button's types.
        /// </summary>
        private (CGEventType, CGEventType) GetCGEventTypeUpdDown(MouseButton mouseButton)
        {
            return mouseButton switch
            {
                MouseButton.LeftButton => (CGEventType.LeftMouseDown, CGEventType.LeftMouseUp),
                MouseButton.RightButton => (CGEventType.RightMouseDown, CGEventType.RightMouseUp),
                MouseButton.MiddleButton => (CGEventType.OtherMouseDown, CGEventType.OtherMouseUp),
                _ => (CGEventType.LeftMouseDown, CGEventType.LeftMouseUp)
            };
        }

        /// <summary>
        /// Reads the pointer position from an empty event and releases that event. It then posts a
        /// button-down at that position and releases the posted event.
        /// </summary>
        public void MouseButtonDown(MouseButton mouseButton)
        {
            var cgMouseButton = this.GetCGMouseButton(mouseButton);
            var (eventBtnDown, _) = this.GetCGEventTypeUpdDown(mouseButton);

            var locationEvent = NativeMac.CGEventCreate(IntPtr.Zero);
            var pt = NativeMac.CGEventGetLocation(locationEvent);
            NativeMac.CFReleaseWithCheck(locationEvent);

            var evt = NativeMac.CGEventCreateMouseEvent(IntPtr.Zero, eventBtnDown, pt, cgMouseButton);
            NativeMac.CGEventPost(CGEventTapLocation.HID, evt);
            NativeMac.CFReleaseWithCheck(evt);
        }

        /// <summary>
        /// Does the same as MouseButtonDown with the up event type, at the pointer's current
        /// position.
        /// </summary>
        public void MouseButtonUp(MouseButton mouseButton)
        {
            var cgMouseButton = this.GetCGMouseButton(mouseButton);
            var (_, eventBtnUp) = this.GetCGEventTypeUpdDown(mouseButton);

            var locationEvent = NativeMac.CGEventCreate(IntPtr.Zero);
            var pt = NativeMac.CGEventGetLocation(locationEvent);
            NativeMac.CFReleaseWithCheck(locationEvent);

            var evt = NativeMac.CGEventCreateMouseEvent(IntPtr.Zero, eventBtnUp, pt, cgMouseButton);
            NativeMac.CGEventPost(CGEventTapLocation.HID, evt);
            NativeMac.CFReleaseWithCheck(evt);
        }

        /// <summary>
        /// Moves the pointer by a relative delta on the main thread, asynchronously. From (100,
        /// 200) with dx 5 and dy -3, the move event goes to (105, 197). The event names the left
        /// button but is a plain move, not a drag.
        /// </summary>
        public void MouseMove(Int32 dx, Int32 dy)
        {
            this.RunOnMainThreadAsync(() =>
            {
                var locationEvent = NativeMac.CGEventCreate(IntPtr.Zero);
                var pt = NativeMac.CGEventGetLocation(locationEvent);
                NativeMac.CFReleaseWithCheck(locationEvent);

                var newPt = new NativeMac.CGPoint(pt.x, pt.y);
                newPt.x += dx;
                newPt.y += dy;

                var evt = NativeMac.CGEventCreateMouseEvent(
                    IntPtr.Zero,
                    CGEventType.MouseMoved,
                    newPt,
                    CGMouseButton.Left);

                NativeMac.CGEventPost(CGEventTapLocation.HID, evt);
                NativeMac.CFReleaseWithCheck(evt);
            });
        }

        /// <summary>
        /// Posts one line-based scroll event with a single wheel axis whose value is ticks, on the
        /// main thread and asynchronously. Its flags are set explicitly to the mask for no
        /// modifiers.
        /// </summary>
        public void MouseWheelMove(Int32 ticks)
        {
            this.RunOnMainThreadAsync(() =>
             {
                 var evt = NativeMac.CGEventCreateScrollWheelEvent(
                     IntPtr.Zero,
                     CGScrollEventUnit.Line,
                     1,
                     ticks);

                 NativeMac.CGEventSetFlags(evt, NativeMac.MapWinModKeysToMacMask(ModifierKey.None));
                 NativeMac.CGEventPost(CGEventTapLocation.HID, evt);

                 NativeMac.CFReleaseWithCheck(evt);
             });
        }

        /// <summary>
        /// Sends the same single-axis line scroll as MouseWheelMove, but synchronously and with the
        /// Shift mask in its flags instead of none.
        /// </summary>
        public void MouseHorizontalWheelMove(Int32 ticks)
        {
            var evt = NativeMac.CGEventCreateScrollWheelEvent(
                IntPtr.Zero,
                CGScrollEventUnit.Line,
                1,
                ticks);

            NativeMac.CGEventSetFlags(evt, NativeMac.MapWinModKeysToMacMask(ModifierKey.Shift));

            NativeMac.CGEventPost(CGEventTapLocation.HID, evt);
            NativeMac.CFReleaseWithCheck(evt);
        }

        /// <summary>
        /// Posts a down and an up as two separate events at the pointer's current position,
        /// releasing each one after it is posted.
        /// </summary>
        public void MouseClick(MouseButton mouseButton)
        {
            var cgMouseButton = this.GetCGMouseButton(mouseButton);
            var (eventBtnDown, eventBtnUp) = this.GetCGEventTypeUpdDown(mouseButton);

            var locationEvent = NativeMac.CGEventCreate(IntPtr.Zero);
            var pt = NativeMac.CGEventGetLocation(locationEvent);
            NativeMac.CFReleaseWithCheck(locationEvent);

            var evtDown = NativeMac.CGEventCreateMouseEvent(IntPtr.Zero, eventBtnDown, pt, cgMouseButton);
            NativeMac.CGEventPost(CGEventTapLocation.HID, evtDown);
            NativeMac.CFReleaseWithCheck(evtDown);

            var evt = NativeMac.CGEventCreateMouseEvent(IntPtr.Zero, eventBtnUp, pt, cgMouseButton);
            NativeMac.CGEventPost(CGEventTapLocation.HID, evt);
            NativeMac.CFReleaseWithCheck(evt);
        }

        /// <summary>
        /// Reuses one event for all four posts, switching its type between down and up. Its click
        /// state is set to 2 once, so both down/up pairs carry a click count of 2.
        /// </summary>
        public void MouseDoubleClick(MouseButton mouseButton)
        {
            var cgMouseButton = this.GetCGMouseButton(mouseButton);
            var (eventBtnDown, eventBtnUp) = this.GetCGEventTypeUpdDown(mouseButton);

            var locationEvent = NativeMac.CGEventCreate(IntPtr.Zero);
            var pt = NativeMac.CGEventGetLocation(locationEvent);
            NativeMac.CFReleaseWithCheck(locationEvent);

            var evt = NativeMac.CGEventCreateMouseEvent(IntPtr.Zero, eventBtnDown, pt, cgMouseButton);
            NativeMac.CGEventSetIntegerValueField(evt, CGEventField.MouseEventClickState, 2);
            NativeMac.CGEventPost(CGEventTapLocation.HID, evt);
            NativeMac.CGEventSetType(evt, eventBtnUp);
            NativeMac.CGEventPost(CGEventTapLocation.HID, evt);

            NativeMac.CGEventSetType(evt, eventBtnDown);
            NativeMac.CGEventPost(CGEventTapLocation.HID, evt);
            NativeMac.CGEventSetType(evt, eventBtnUp);
            NativeMac.CGEventPost(CGEventTapLocation.HID, evt);

            NativeMac.CFReleaseWithCheck(evt);
        }

        #endregion

        #region Process enumeration

        /// <summary>
        /// Returns the TCP ports used by the process with the specified ID.
        /// </summary>
        /// <param name="processId">The process ID of an application.</param>
        /// <returns>An array of port numbers.</returns>
        public Int32[] GetProcessPorts(Int32 processId)
        {
            var ports = new List<Int32>();
            var app = NSRunningApplication.GetRunningApplication(processId);
            // An unknown process id gives an empty array without running netstat.
            if (app == null)
            {
                return ports.ToArray();
            }

            // A netstat failure throws rather than returning an empty array.
            if (this.ShellExecute("netstat -anv -p TCP", out var stdout, out var stderr) != 0)
            {
                Tracer.Trace($"netstat failed: {stderr}", TraceType.Error);
                throw new Exception();
            }
            var lines = stdout.Split('\n');
            foreach (var line in lines)
            {
                var fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Only rows that split into exactly 16 fields are used, so headers and rows in
                // other layouts are skipped. Field 8 is compared with the process ID. The text
                // after the last '.' of field 3 is read as the port.
                if (fields.Length != 16)
                {
                    continue;
                }

                // A 16-field row whose field 8 is not a number aborts the whole call with
                // FormatException.
                if (!Int32.TryParse(fields[8], out var rowProcessId))
                {
                    throw new FormatException();
                }
                if (rowProcessId != app.ProcessIdentifier)
                {
                    continue;
                }
                // A field 3 of '127.0.0.1.8080' keeps the text after the last '.', giving 8080.
                // With no '.', the whole field is parsed.
                var index = fields[3].LastIndexOf(".");
                if (!Int32.TryParse(fields[3].Remove(0, index + 1), out var port))
                {
                    throw new FormatException();
                }
                ports.Add(port);
            }

            return ports.ToArray();
        }

        /// <summary>
        /// Gets an array containing bundle identifiers of running applications.
        /// </summary>
        /// <returns></returns>
        public String[] GetRunningProcessNames()
        {
            // Returns one bundle identifier per running application, in the order the workspace
            // lists them.
            var runningApp = NSWorkspace.SharedWorkspace.RunningApplications;
            var processNames = new List<String>();
            for (var index = 0; index < runningApp.Length; index++)
            {
                var app = runningApp[index];
                processNames.Add(app.BundleIdentifier);
            }
            return processNames.ToArray();
        }

        /// <summary>
        /// Gets a list of all running processes.
        /// </summary>
        /// <returns>An array containing all avalable processes.</returns>
        public NativeProcess[] GetRunningProcesses()
        {
            var runningApp = NSWorkspace.SharedWorkspace.RunningApplications;
            var runningProcesses = new List<NativeProcess>();
            for (var index = 0; index < runningApp.Length; index++)
            {
                var app = runningApp[index];
                // The executable URL can be absent, which gives a null name. The parent id is
                // always -1 because it is not looked up.
                var executableName = app.ExecutableUrl?.AbsoluteString;
                runningProcesses.Add(
                    new NativeProcess(app.ProcessIdentifier, -1, app.BundleIdentifier, executableName));
            }
            return runningProcesses.ToArray();
        }

        /// <summary>
        /// Returns a value indicating whether a process with the specified name is running.
        /// </summary>
        /// <param name="processName">Case-insensitive name of a process.</param>
        /// <returns>True if the process is running, false otherwise.</returns>
        public Boolean IsProcessRunning(String processName)
        {
            // Returns at the first running application whose bundle identifier matches, ignoring
            // case.
            var runningApp = NSWorkspace.SharedWorkspace.RunningApplications;
            for (var index = 0; index < runningApp.Length; index++)
            {
                var process = runningApp[index];
                if (process.BundleIdentifier.EqualsNoCase(processName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a value indicating whether a process with the specified process id is running.
        /// </summary>
        /// <param name="processId">Numeric identifier of a process.</param>
        /// <returns>True if the process is running, false otherwise.</returns>
        public Boolean IsProcessRunning(Int32 processId)
        {
            try
            {
                // Exceptions are logged and the process is reported as not running.
                var process = NSRunningApplication.GetRunningApplication(processId);
                return process != null;
            }
            catch (Exception e)
            {
                Tracer.Trace(e, $"Failed to check if process running with a specified process id ({processId})");
                return false;
            }
        }

        /// <summary>
        /// Gets a process id by process name.
        /// </summary>
        /// <param name="processName">Case-insensitive name of a process.</param>
        /// <returns>Process id. Can return negative if process not found or other error occurred.</returns>
        public Int32 GetProcessId(String processName)
        {
            // GetRunningApplications is queried with the name as a bundle identifier. The first
            // match is used, and -1 means none was found.
            var process = NSRunningApplication.GetRunningApplications(processName).FirstOrDefault();
            return process?.ProcessIdentifier ?? -1;
        }

        /// <summary>
        /// Gets ids of processes with a specified name.
        /// </summary>
        /// <param name="processName">Case-insensitive name of a process.</param>
        /// <returns>Array of process ids. Empty if requested or other error occurred.</returns>
        public Int32[] GetProcessIds(String processName)
        {
            // A null or empty name returns an empty array without looking at any applications.
            if (processName.IsNullOrEmpty())
            {
                Tracer.Warning("Process names passed in must not be null or empty");
                return Array.Empty<Int32>();
            }

            try
            {
                // Keeps applications whose bundle identifier matches ignoring case, then drops
                // negative ids. Any exception returns an empty array.
                return NSWorkspace.SharedWorkspace.RunningApplications
                    .Where(p => p != null && p.BundleIdentifier.EqualsNoCase(processName))
                    .Select(p => p.ProcessIdentifier)
                    .Where(p => p >= 0)
                    .ToArray();
            }
            catch (Exception e)
            {
                Tracer.Warning(e, $"Failed to get the list of processes with name {processName}. Returning an empty result.");
                return Array.Empty<Int32>();
            }
        }

        /// <summary>
        /// Check if the Process is active
        /// </summary>
        /// <param name="processId"></param>
        /// <returns></returns>
        public Boolean IsProcessActive(Int32 processId)
        {
            // An unknown id gives false, as does an application that is running but not active.
            var process = NSRunningApplication.GetRunningApplication(processId);
            if (process != null)
            {
                return process.Active;
            }
            return false;
        }

        /// <summary>
        /// Get Active process
        /// </summary>
        /// <returns></returns>
        public NativeProcess GetActiveProcess()
        {
            try
            {
                NativeProcess activeProcess = null;

                // For the sake of consistent output, we will get app details on main threads.
                this.RunOnMainThread(() =>
                {
                    var app = NSWorkspace.SharedWorkspace.FrontmostApplication;
                    var executableName = app.ExecutableUrl?.AbsoluteString;
                    activeProcess = new NativeProcess(app.ProcessIdentifier, -1, app.BundleIdentifier, executableName);
                });
                if (activeProcess == null)
                {
                    Tracer.Error("Error getting Active Process.");
                }

                return activeProcess;
            }
            catch (Exception e)
            {
                Tracer.Error("Error getting Active Process.", e);
                return null;
            }
        }

        /// <summary>
        /// Gets bundle identifier of an active application.
        /// </summary>
        /// <returns></returns>
        public String GetActiveProcessName()
        {
            try
            {
                String activeProcessName = null;

                // For the sake of consistent output, we will get app details on main threads.
                this.RunOnMainThread(() =>
                {
                    activeProcessName = NSWorkspace.SharedWorkspace.FrontmostApplication.BundleIdentifier;
                });
                if (activeProcessName == null)
                {
                    Tracer.Error("Error getting Active Process name.");
                }

                return activeProcessName;
            }
            catch (Exception e)
            {
                Tracer.Error("Error getting Active Process name.", e);
                return null;
            }
        }

        /// <summary>
        /// Returns the process ID id of the active process.
        /// </summary>
        /// <returns></returns>
        public Int32 GetActiveProcessId() => NSWorkspace.SharedWorkspace.FrontmostApplication.ProcessIdentifier;

        /// <summary>
        /// Activates an application with the specified process ID.
        /// </summary>
        /// <param name="processId">
        /// A process ID of an application to activate. Specify negative number to activate
        /// the application which is related to the system event and which triggered the
        /// current Zalbevan Action.
        /// </param>
        public void ActivateProcess(Int32 processId)
        {
            // A negative id activates the Dock process instead, as the parameter doc describes.
            if (processId < 0)
            {
                this.ActivateSystemProcess();
                return;
            }

            var process = NSRunningApplication.GetRunningApplication(processId);
            if (process == null)
            {
                Tracer.Warning($"Process with the specified process Id is not running; cannot activate it: {processId}");
                return;
            }

            // When normal activation fails, 'open -b' is asked to activate the app by its bundle
            // identifier, which is single-quoted in the argument string.
            if (!process.Activate(NSApplicationActivationOptions.ActivateIgnoringOtherApps))
            {
                Tracer.Warning($"Failed to activate process with bundle ID: {process.BundleIdentifier}, processId={processId}");

                // This is probably a Simulator; lets activate it via `open -b` instead.
                Zalbevan.Helpers.StartProcess("/usr/bin/open", $"-b '{process.BundleIdentifier}'", true);
            }
        }

        /// <summary>
        /// Activates an application with the specified process name.
        /// </summary>
        /// <param name="processName">Case-insensitive process name.</param>
        public void ActivateProcess(String processName)
        {
            // Each matching process is activated in turn. If none match, nothing happens.
            var processIds = this.GetProcessIds(processName);
            for (var i = 0; i < processIds.Length; i++)
            {
                var processId = processIds[i];
                this.ActivateProcess(processId);
            }
        }

        /// <summary>
        /// Activates a Mission Control.
        /// </summary>
        public void ActivateSystemProcess()
        {
            // Activates the running Dock application, found by bundle identifier. If it is not
            // running the method logs and returns, and any exception is logged.
            try
            {
                var process = NSRunningApplication.GetRunningApplications("com.apple.dock").FirstOrDefault();
                if (process == null)
                {
                    Tracer.Warning("Mission control not running; cannot activate it.");
                    return;
                }
                process.Activate(NSApplicationActivationOptions.ActivateIgnoringOtherApps);
            }
            catch (Exception e)
            {
                Tracer.Error("ActivateSystemProcess failed", e);
            }
        }

        #endregion

        #region Media keys

        /// <summary>
        /// Toggles a sound mute state on the host computer.
        /// </summary>
        public void SystemVolumeToggleMute() => this.SendMultimediaKey(NX_KEYTYPE.MUTE);

        /// <summary>
        /// Increases a sound volume on the host computer.
        /// </summary>
        public void SystemVolumeUp() => this.SendMultimediaKey(NX_KEYTYPE.SOUND_UP);

        /// <summary>
        /// Decreases a sound volume on the host computer.
        /// </summary>
        public void SystemVolumeDown() => this.SendMultimediaKey(NX_KEYTYPE.SOUND_DOWN);

        /// <summary>
        /// Play of Pause media on the host computer.
        /// </summary>
        public void MediaPlayPause() => this.SendMultimediaKey(NX_KEYTYPE.PLAY);

        /// <summary>
        /// Stop media on the host computer.
        /// </summary>
        public void MediaStop()
        {
        }

        /// <summary>
        /// Jump to the next media track on the host computer.
        /// </summary>
        public void MediaNextTrack() => this.SendMultimediaKey(NX_KEYTYPE.NEXT);

        /// <summary>
        /// Jump to the previous media track on the host computer.
        /// </summary>
        public void MediaPrevTrack() => this.SendMultimediaKey(NX_KEYTYPE.PREVIOUS);

        #endregion

        #region Installed/running applications

        /// <summary>
        /// Gets a list of Mac applications that are considered "installed" on this PC. An
        /// application is considered as installed if its bundle can be found in the user's
        /// "Applications" directory.
        /// </summary>
        /// <returns>An array containing all avalable applications.</returns>
        public NativeApplication[] GetInstalledApplications()
        {
            // Collects bundles from the system, system-provided and per-user Applications folders,
            // in that order. Because duplicates by display name are skipped, the copy found in the
            // earliest folder wins. The result is sorted by display name.
            var installedApplications = new List<NativeApplication>();

            // Get the list of folders to scan for applications
            String[] applicationPaths = {
                "/Applications",
                "/System/Applications",
                // The user's own Applications folder (.NET doesn't expand "~", which named a folder of the working directory).
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications")
            };

            for (var i = 0; i < applicationPaths.Length; i++)
            {
                var applicationPath = applicationPaths[i];
                // A missing or unreadable root only logs a warning, and the remaining roots are
                // still scanned.
                if (!this.TryGetApplications(installedApplications, applicationPath, level: 0))
                {
                    Tracer.Warning("ERROR: TryGetApplications: applicationPath: " + applicationPath + " not exist.");
                }
            }

            return installedApplications.ToList().OrderBy(x => x.DisplayName).ToArray();
        }

        /// <summary>
        /// Walks folderPath depth-first. A directory ending in .app is read as an application and
        /// not entered; any other directory is searched one level deeper. For example,
        /// /Applications is level 0 and /Applications/Utilities is level 1. A nested folder that
        /// fails is caught in its own call, so one unreadable subfolder does not stop its siblings.
        /// </summary>
        private Boolean TryGetApplications(List<NativeApplication> installedApplications, String folderPath, Int32 level)
        {
            try
            {
                if (level > MaxFolderSearchLevel)
                {
                    return false;
                }

                foreach (var item in Directory.EnumerateDirectories(folderPath))
                {
                    // The suffix test is case-sensitive, so a folder ending in .APP is searched as
                    // a plain folder.
                    if (item.EndsWith(".app"))
                    {
                        var application = this.GetApplication(item);

                        if (application is null)
                        {
                            continue;
                        }

                        // This check runs only after the bundle has already been read.
                        if (item.ContainsNoCase(".photoslibrary"))
                        {
                            continue;
                        }

                        // Duplicates are detected by exact display name, so of two different apps
                        // with the same name only the first is kept.
                        if (installedApplications.Find(x => x.DisplayName == application.DisplayName) != null)
                        {
                            continue;
                        }

                        installedApplications.Add(application);
                    }
                    else
                    {
                        this.TryGetApplications(installedApplications, item, level + 1);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error("ERROR: GetApplications: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns Mac application paths
        /// </summary>
        /// <param name="folderPath">Folder path to find applications.</param>
        /// <param name="level">Root folder level to break looking for applications.</param>
        /// <param name="list">List that receives the found application paths.</param>
        /// <returns>True if the folder could be searched, false otherwise.</returns>
        public Boolean TryGetInstalledApplicationsPath(String folderPath, Int32 level, List<String> list)
        {
            try
            {
                if (level > MaxFolderSearchLevel)
                {
                    return false;
                }

                foreach (var item in Directory.EnumerateDirectories(folderPath))
                {
                    if (item.EndsWith(".app"))
                    {
                        if (item.ContainsNoCase(".photoslibrary"))
                        {
                            continue;
                        }

                        // Entries are deduplicated by exact path, unlike TryGetApplications, which
                        // compares display names.
                        if (list.Contains(item))
                        {
                            continue;
                        }

                        list.Add(item);
                    }
                    else
                    {
                        this.TryGetInstalledApplicationsPath(item, level + 1, list);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error("TryGetInstalledApplicationsPath", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns null unless the bundle has an identifier, an Info dictionary and a CFBundleName
        /// value. A missing display name falls back to the bundle name. The icon comes from the
        /// cache or is extracted; if that fails, iconBytes is null but the application is still
        /// returned.
        /// </summary>
        private NativeApplication GetApplication(String applicationPath)
        {
            try
            {
                var bundle = new NSBundle(applicationPath);

                var bundleIdentifier = bundle.BundleIdentifier;
                if (bundleIdentifier.IsNullOrEmpty())
                {
                    Tracer.Warning($"Cannot get application details: {applicationPath}, empty window title");
                    return null;
                }

                var applicationDictionary = bundle.InfoDictionary;

                if (applicationDictionary is null)
                {
                    Tracer.Warning($"Cannot get application {applicationPath} dictionary");
                    return null;
                }

                if (!applicationDictionary.TryGetValue(this.bundleNameKey, out var cFBundleName))
                {
                    Tracer.Warning($"ERROR: Can not get CFBundleName value: {this.bundleNameKey}");
                    return null;
                }

                if (!applicationDictionary.TryGetValue(this.bundleDisplayNameKey, out var cFBundleDisplayName))
                {
                    Tracer.Warning($"ERROR: Can not get cFBundleVersion value: {this.bundleDisplayNameKey}, CFBundleName {this.bundleNameKey} value: {cFBundleName}");
                    cFBundleDisplayName = cFBundleName;
                }

                // Description turns the stored plist objects into text.
                var displayName = cFBundleDisplayName.Description;
                var bundleName = cFBundleName.Description;

                if (!this.TryGetApplicationIcon(bundle, out var iconBytes))
                {
                    Tracer.Warning(
                        $"Could not get application icon; bundle={bundle}");
                }

                // The display name is preferred, then the bundle name. If both are empty the
                // application is rejected.
                String value;
                if (!String.IsNullOrEmpty(displayName))
                {
                    value = displayName;
                }
                else if (!String.IsNullOrEmpty(bundleName))
                {
                    value = bundleName;
                }
                else
                {
                    Tracer.Warning("Not valid information found on main dictionary for Application " + bundle.BundlePath + ".App on Lp_ApplicationHelper ");
                    return null;
                }

                var fileName = bundle.BundlePath;
                // The chosen name is passed twice, together with the bundle path and the path of
                // its Info.plist.
                return new NativeApplication(value, String.Empty, bundleIdentifier, iconBytes, fileName, value,
                    fileName + "/Contents/Info.plist");
            }
            catch (Exception ex)
            {
                Tracer.Error("ERROR: GetApplication", ex);
                return null;
            }
        }

        #region Caching

        /// <summary>
        /// After this, the next icon request for any bundle extracts its icon again.
        /// </summary>
        public void ClearApplicationIconsCache()
        {
            IoHelpers.DeleteDirectory(this.iconCacheDirectoryPath);
        }

        /// <summary>
        /// Pre-extracts icons for each .app found under the common application data folder, up to
        /// the same depth limit. A bundle that is already cached is only reloaded. If the root
        /// folder cannot be listed, nothing is cached.
        /// </summary>
        public void CacheApplicationIcons()
        {
            var folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var applicationPaths = new List<String>();

            if (!this.TryGetInstalledApplicationsPath(folderPath, 0, applicationPaths))
            {
                Tracer.Warning("TryGetApplications: Problem listing Aplications from path " + folderPath);
                return;
            }

            foreach (var applicationPath in applicationPaths)
            {
                var bundle = new NSBundle(applicationPath);
                this.TryCacheApplicationIcon(bundle, out _);
            }
        }

        /// <summary>
        /// The cache file name is the bundle identifier plus .png. Creating the folder here lets
        /// every caller test or write the path directly.
        /// </summary>
        private String GetIconFilePath(NSBundle bundle)
        {
            IoHelpers.EnsureDirectoryExists(this.iconCacheDirectoryPath);
            return Path.Combine(this.iconCacheDirectoryPath, bundle.BundleIdentifier + ".png");
        }

        /// <summary>
        /// Loads icons of the specified size, as laid out from the source application of the icon.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="iconBytes"></param>
        /// <returns></returns>
        private Boolean LoadIconAtSpecifiedSize(String filePath, out Byte[] iconBytes)
        {
            // Stays null on every false return, so callers can test the bytes as well as the
            // result.
            iconBytes = null;

            if (BitmapImage.TryCreateFromFile(filePath, out var img))
            {
                var imageInfo = img.GetImageInfo();
                // An image no taller than 1024 pixels is returned as its encoded bytes without
                // resizing.
                if (imageInfo.Height <= 1024)
                {
                    iconBytes = img.ToArray();
                    return true;
                }
                else if( imageInfo.Width > 1024)
                {
                    var xscale = 1024.0f / imageInfo.Width;
                    var yscale = 1024.0f / imageInfo.Height;
                    var scale = Math.Min(xscale, yscale);

                    var width = (int)(imageInfo.Width * scale);
                    var height = imageInfo.Height * scale;

                    if (img.Resize(width, width))
                    {
                        iconBytes = img.ToArray();
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Attempts to get an application icon from the disk cache.
        /// </summary>
        /// <param name="bundle"></param>
        /// <returns></returns>
        public Boolean TryGetApplicationIcon(NSBundle bundle, out Byte[] iconBytes)
        {
            // Holding the lock across the existence test and the load or extraction keeps two
            // callers of this method from extracting the same bundle at the same time.
            var outputPath = this.GetIconFilePath(bundle);

            lock (this.iconCacheLock)
            {
                if (File.Exists(outputPath))
                {
                    return this.LoadIconAtSpecifiedSize(outputPath, out iconBytes);
                }
                else
                {
                    return this.TryCacheApplicationIcon(bundle, out iconBytes);
                }
            }
        }

        /// <summary>
        /// Generates an application icon bitmap on disk from the application's icon set.
        /// </summary>
        /// <param name="bundle"></param>
        /// <returns></returns>
        public Boolean TryCacheApplicationIcon(NSBundle bundle, out Byte[] iconBytes)
        {
            // Extracts the icon from the bundle's .icns with iconutil into a temporary iconset,
            // copies the largest image to the cache as bundleId.png and loads it. A file that is
            // already cached is loaded instead. Shortcut bundles, bundles without an Info
            // dictionary or CFBundleIconFile key, and icon sets with no parsable size return
            // false.
            iconBytes = null;
            var outputPath = this.GetIconFilePath(bundle);

            if (File.Exists(outputPath))
            {
                return this.LoadIconAtSpecifiedSize(outputPath, out iconBytes);
            }

            var applicationPath = bundle.BundlePath;
            // A path containing .shortcut, in any case, is skipped without extraction.
            if (applicationPath.ContainsNoCase(".shortcut"))
            {
                return false;
            }

            var applicationDictionary = bundle.InfoDictionary;
            if (applicationDictionary is null)
            {
                Tracer.Warning($"TryGetApplicationIconPath: Cannot get application {bundle.BundleIdentifier} dictionary");
                return false;
            }

            if (!applicationDictionary.TryGetValue(this.iconFileKey, out var icnsFile))
            {
                Tracer.Warning($"TryGetApplicationIconPath: Application doesn't have {this.iconFileKey} key");
                return false;
            }

            // CFBundleIconFile may omit the extension, so 'AppIcon' becomes
            // Contents/Resources/AppIcon.icns.
            var resourcesPath = Path.Combine(applicationPath, "Contents", "Resources", icnsFile.Description);
            if (!resourcesPath.EndsWith(".icns"))
            {
                resourcesPath = resourcesPath + ".icns";
            }

            //Extract and generate png for icon file
            using var tempDirectory = new TemporaryDirectory();

            try
            {
                var tempAppIconFile = Path.Combine(tempDirectory.DirectoryPath, bundle.BundleIdentifier + "_cach.iconset");
                // Both paths are single-quoted for bash. The exit code is ignored and stderr is
                // only logged. If iconutil produced no output folder, the enumeration below
                // throws, and the catch turns that into false.
                this.ShellExecute($"iconutil -c iconset {QuoteShellArgument(resourcesPath)} -o {QuoteShellArgument(tempAppIconFile)}", out var stdout, out var stderr);
                if (!string.IsNullOrEmpty(stderr)) 
                {
                    Tracer.Warning($"ShellExecute {stderr}");
                }

                // Starting at 1 means a file must report a size of at least 2 to be chosen.
                var biggestIconSize = 1;
                var biggestIconImagePath = (String)null;

                foreach (var path in Directory.EnumerateFiles(tempAppIconFile))
                {
                    var prefix = "_";
                    var index = path.LastIndexOf(prefix);
                    if (index == -1)
                    {
                        Tracer.Warning($"IconSet file never reach prefix {path} ");
                        continue;
                    }

                    var afterPrefix = path.Substring((index + prefix.Length));
                    var sizeIndex = afterPrefix.IndexOf('x');
                    if (sizeIndex == -1)
                    {
                        Tracer.Warning($"IconSet file size not found {afterPrefix} ");
                        continue;
                    }

                    var sizeText = afterPrefix.Substring(0, sizeIndex);
                    if (!int.TryParse(sizeText, out var size))
                    {
                        Tracer.Warning($"IconSet text not found {sizeText} ");
                        continue;
                    }

                    if (size <= biggestIconSize)
                    {
                        continue;
                    }

                    biggestIconSize = size;
                    biggestIconImagePath = path;
                }

                if (biggestIconImagePath == null)
                {
                    Tracer.Warning($"No icon found for bundle: {bundle.BundleIdentifier}");
                    return false;
                }
                // Copying and loading under the lock keeps TryGetApplicationIcon from testing or
                // loading the cache file while it is being written.
                lock (this.iconCacheLock)
                {
                    IoHelpers.CopyFile(biggestIconImagePath, outputPath, true);

                    this.LoadIconAtSpecifiedSize(outputPath, out iconBytes);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning($"Exception when trying to cache {bundle.BundleIdentifier} icon. {ex.Message}");
                return false;
            }
            finally
            {
                // The temporary iconset folder is deleted on every exit path, including the early
                // false returns.
                tempDirectory.Delete();
            }
        }

        /// <summary>
        /// Wraps the value in single quotes and rewrites each inner quote as '\'' so bash joins the
        /// pieces back together. For example, it's becomes 'it'\''s'.
        /// </summary>
        private static String QuoteShellArgument(String value) => "'" + value.Replace("'", "'\\''") + "'";

        #endregion

        /// <summary>
        /// Returns a list of NativeApplication for apps using running processes.
        /// </summary>
        /// <returns></returns>
        public NativeApplication[] GetRunningApplications()
        {
            // Only applications whose activation policy is Regular are returned, each with an
            // empty icon array. An error on one application is logged and that application is
            // skipped.
            var runningApp = NSWorkspace.SharedWorkspace.RunningApplications;

            var returnApps = new List<NativeApplication>();

            // from all the running apps
            for (var index = 0; index < runningApp.Length; index++)
            {
                var app = runningApp[index];

                try
                {
                    if (app.ActivationPolicy == NSApplicationActivationPolicy.Regular)
                    {
                        returnApps.Add(new NativeApplication(
                            app.LocalizedName,
                            default,
                            app.BundleIdentifier,
                            System.Array.Empty<Byte>(),
                            app.BundleUrl?.Path,
                            default,
                            default));
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warning("Error trying to get a running app", ex);
                }
                finally
                {
                    // Each NSRunningApplication wrapper is disposed after use, whether it was
                    // added or not.
                    app.Dispose();
                }
            }

            return returnApps.ToArray();
        }

        /// <summary>
        /// Returns the information of the NativeApplication object.
        /// </summary>
        /// <param name="applicationPath"></param>
        /// <returns></returns>
        public NativeApplication GetNativeApplication(String applicationPath) => this.GetApplication(applicationPath);

        /// <summary>
        /// Opens the file or folder with /usr/bin/open, as the Finder does (a folder in a Finder
        /// window, a file in its application). The path is the task's one argument: no shell reads it.
        /// </summary>
        public void OpenPath(String path)
        {
            try
            {
#pragma warning disable CA1416
                using var task = new NSTask { LaunchPath = "/usr/bin/open", Arguments = new[] { path } };
                task.Launch();
#pragma warning restore CA1416
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"NativeMethodsMac.OpenPath '{path}'");
            }
        }

        #endregion

        #region Operating system information

        /// <summary>
        /// Left for compat with TestStudio
        /// </summary>
        /// <returns>The OS version</returns>
        public Version GetOperatingSystemVersion()
        {
            // We're good to go, since the minimum supported version is going to be 11
            var info = NSProcessInfo.ProcessInfo.OperatingSystemVersion;
            // Casts the native integer parts to Int32 for System.Version.
            return new Version((Int32)info.Major, (Int32)info.Minor, (Int32)info.PatchVersion);
        }

        #endregion

        #region Clipboard management

        public void ClipboardSetText(String text)
        {
            // Declares plain string as the general pasteboard's type and then stores the text,
            // with both calls on the main thread.
            this.RunOnMainThread(() =>
            {
                NSPasteboard.GeneralPasteboard.DeclareTypes(new String[] { NSPasteboard.NSPasteboardTypeString }, null);
                NSPasteboard.GeneralPasteboard.SetStringForType(text, NSPasteboard.NSPasteboardTypeString);
            });
        }

        public String ClipboardGetText()
        {
            String text = null;
            this.RunOnMainThread(() =>
            {
                // Yields null when the pasteboard holds no string.
                text = NSPasteboard.GeneralPasteboard.GetStringForType(NSPasteboard.NSPasteboardTypeString);
            });
            return text;
        }

        private NSRunningApplication GetFinderApplication()
        {
            // Returns the first running Finder instance, or null when Finder is not running.
            return NSRunningApplication.GetRunningApplications("com.apple.finder").FirstOrDefault();
        }

        public void ClipboardClear() => this.RunOnMainThread(() => NSPasteboard.GeneralPasteboard.ClearContents());

        #endregion

        #region Media and sound

        public SoundDeviceInfo[] GetSoundOutputDevices()
        {
            // Returns a single fixed default entry; no devices are queried.
            return new[] { new SoundDeviceInfo("Default", "Default") };
        }

        #endregion

        #region Host machine information

        /// <summary>
        /// Returns an application-specific host ID which uniquely identifies the host machine
        /// on which the device is currently connected.
        /// </summary>
        public String GetHostId() => NativeMethodsMac.GetHostIdStatic();

        /// <summary>
        /// Returns an application-specific host ID which uniquely identifies the host machine
        /// on which the device is currently connected.
        /// </summary>
        public static String GetHostIdStatic()
        {
            // Reads the system-id property of the EFI platform node in the I/O Registry and turns
            // it into a string. It returns the lowercase hex SHA-256 of that string's ASCII bytes,
            // which is 64 characters for the 32-byte hash. A missing node or property, or any
            // exception, yields null.
            try
            {
                // Find the needed node
                var service = IORegistryEntryFromPath(0, "IODeviceTree:/efi/platform");
                if (service == 0)
                {
                    Tracer.Warning("Can't find platform node");
                    return null;
                }

                // Get the uuid as NSString
                var uuidPointer = NativeMethodsMac.IORegistryEntryCreateCFProperty(service, new NSString("system-id").Handle, IntPtr.Zero, 0);
                if (uuidPointer == IntPtr.Zero)
                {
                    Tracer.Warning("Can't find UUID");
                    return null;
                }

                var uuidString = NSString.FromHandle(uuidPointer).ToString();

                // Hash it so it's not a plain ID
                String hashString;
                using (var sha256 = SHA256.Create())
                {
                    // BitConverter produces 'AB-CD-…'; removing the dashes and lowering the case
                    // gives 'abcd…'.
                    hashString = BitConverter.ToString(sha256.ComputeHash(Encoding.ASCII.GetBytes(uuidString))).Replace("-", "").ToLower();
                }

                return hashString;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Error while calculating ID for the host machine");
                return null;
            }
        }

        #endregion

        #region Memory Management

        /// <summary>
        /// Gets back all the free space we can.
        /// </summary>
        public void FreeUnusedProcessMemory()
        {
            try
            {
                // Forces a blocking full collection and waits for finalizers, logging the working
                // set before and after. Sizes are logged in whole megabytes, so 157286400 bytes
                // logs as 150.
                var process = Process.GetCurrentProcess();
                Tracer.Trace($"FreeUnusedProcessMemory called! Memory used: {process.WorkingSet64 / (1024 * 1024)} MB");

                // Holds the start tick count in milliseconds; the subtraction below turns it into
                // the elapsed time.
                var gcStopwatch = System.Environment.TickCount64;

                // Do GC magic.
                GC.Collect(generation: 2, mode: GCCollectionMode.Forced);
                GC.WaitForPendingFinalizers();
                // Process values are cached until Refresh is called, so without it the second log
                // line would repeat the first figure.
                process.Refresh();

                gcStopwatch = Environment.TickCount64 - gcStopwatch;

                Tracer.Trace($"Garbage collection finished! Memory used: {process.WorkingSet64 / (1024 * 1024)} MB. Process took: {gcStopwatch} miliseconds");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Error released process");
            }
        }
        #endregion

        /// <summary>
        /// Finalizes an instance of the <see cref="NativeMethodsMac"/> class.
        /// </summary>
        ~NativeMethodsMac()
        {
            // Disposes shortcuts still buffered, then the temporary directory and the key queue.
            // The null checks on the queue matter because a finalizer also runs on an object whose
            // constructor threw before the queue was created.
            foreach (var keyEvent in this.keyEvents)
            {
                keyEvent.Dispose();
            }
            this.temporaryDirectory.Dispose();
            this.keyEventQueue?.Stop();
            this.keyEventQueue?.Dispose();
        }

        /// <summary>
        /// Reads a plist file and returns a dictionary structure representing the plist content.
        /// </summary>
        /// <param name="path">The path to the plist file.</param>
        /// <returns>A dictionary containing the plist data.</returns>
        public Dictionary<String, Object> ReadPlistFile(String path)
        {
            // Parses XML plists only. A missing file, or a root without a top-level dict, gives an
            // empty dictionary. Malformed XML or an unsupported value type throws.
            var result = new Dictionary<String, Object>();

            // Load the plist XML file
            XElement rootElement = null;
            if (File.Exists(path))
            {
                rootElement = XDocument.Load(path).Element("plist");
            }

            // Check if the root element is not null and contains a valid dictionary
            if (rootElement is not null)
            {
                var dictNode = rootElement.Element("dict");
                if (dictNode is not null)
                {
                    result = ParsePlistElement(dictNode.Elements());
                }
            }

            return result;
        }

        private static Dictionary<String, Object> ParsePlistElement(IEnumerable<XElement> childNodes)
        {
            // Treats the children as key/value pairs, so
            // <key>Name</key><string>X</string><key>Count</key><integer>3</integer> gives {Name:
            // X, Count: 3}. A repeated key keeps its last value. An odd number of children throws
            // when the missing value is fetched.
            var dictionary = new Dictionary<String, Object>();

            for (var index = 0; index < childNodes.Count(); index += 2)
            {
                var keyNode = childNodes.ElementAt(index);
                var valueNode = childNodes.ElementAt(index + 1);

                dictionary[keyNode.Value] = ParsePlistValue(valueNode);
            }

            return dictionary;
        }

        private static Object ParsePlistValue(XElement valueNode)
        {
            // Integers are parsed as Int32, so values beyond its range throw. Reals become Single
            // using the invariant culture. Nested dicts recurse and arrays become a List<Object>.
            // Any other element, such as date or data, throws ArgumentException.
            var nodeName = valueNode.Name.ToString();
            switch (nodeName)
            {
                case "string":
                    return valueNode.Value;

                case "integer":
                    return Int32.Parse(valueNode.Value);

                case "real":
                    return Single.Parse(valueNode.Value, CultureInfo.InvariantCulture);

                case "true":
                    return true;

                case "false":
                    return false;

                case "dict":
                    return ParsePlistElement(valueNode.Elements());

                case "array":
                    return valueNode.Elements().Select(ParsePlistValue).ToList();

                default:
                    throw new ArgumentException($"Unsupported plist node: {valueNode.Name}");
            }
        }
    }
}
