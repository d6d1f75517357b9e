namespace BeldaZo.Native
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Xml.Linq;

    using AppKit;
    using CoreGraphics;
    using Foundation;
    using ObjCRuntime;

    using Zalbevan;

    public class NativeMethodsMac : NSObject, INativeMethods
    {
        private readonly INativeGui nativeGui;
        private readonly BackgroundQueue<KeyEvent> keyEventQueue;
        private const Int32 MaxRetryCount = 3;
        private readonly NSString bundleIconNameKey;
        private readonly NSString bundleDisplayNameKey;
        private readonly String iconsCacheDirectory;
        private readonly NSString bundleIconFileKey;
        private readonly List<KeyEvent> keyEvents = new List<KeyEvent>();
        private readonly Dictionary<VirtualKeyCode, Boolean> modifierKeyStates = new Dictionary<VirtualKeyCode, Boolean>();
        private readonly TemporaryDirectory temporaryDirectory = new TemporaryDirectory();
        private readonly Object iconCacheLock = new Object();

        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IORegistryEntryFromPath")]
        private static extern UInt32 IORegistryEntryFromPath(UInt32 mainPort, String path);

        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IORegistryEntryCreateCFProperty")]
        private static extern IntPtr IORegistryEntryCreateCFProperty(UInt32 entry, IntPtr key, IntPtr allocator, UInt32 options);
        public NativeMethodsMac(INativeGui nativeGui = null)
        {
            this.nativeGui = nativeGui;
            this.bundleIconFileKey = new NSString("CFBundleIconFile");
            this.bundleIconNameKey = new NSString("CFBundleIconName");
            this.keyEventQueue = new BackgroundQueue<KeyEvent>(this.ProcessKeyEventQueue, "Key event sending");
            this.keyEventQueue.Start();
            this.bundleDisplayNameKey = new NSString("CFBundleDisplayName");
            this.iconsCacheDirectory = Path.Combine(Helpers.GetZalbevanTempDirectory(), "icons");
        }

        public void KillProcess(Int32 processId)
        {
            try
            {
                Process.GetProcessById(processId).Kill();
            }
            catch (Exception ex)
            {
                Tracer.Trace($"Exception trying to kill PID '{processId}'", ex);
            }
        }

        public Boolean ExitProcess(Int32 processId, Int32 timeoutInMiliseconds = 0)
        {
            try
            {
                var process = Process.GetProcessById(processId);
                // False when the process has no main window or the close request could not be
                // sent.
                if (process.CloseMainWindow() == false)
                {
                    return false;
                }
                // A zero timeout means "do not wait", so false is returned even though the close
                // request was sent.
                if (timeoutInMiliseconds == 0)
                {
                    return false;
                }
                // Returns true only if the process exits within the timeout.
                var exited = process.WaitForExit(timeoutInMiliseconds);
                if (!exited)
                {
                    Tracer.Trace($"PID '{processId}' has not exited after '{timeoutInMiliseconds}' miliseconds.");
                }
                return exited;
            }
            catch (Exception ex)
            {
                Tracer.Trace($"Exception trying to exit PID '{processId}'", ex);
                return false;
            }
        }

        public void AddKeyboardShortcut(Char keyChar, ModifierKey modifierKeys = ModifierKey.None)
        {
            // An upper-case letter is sent as its lower-case key plus Shift, e.g. 'A' becomes 'a'
            // + Shift.
            Char lower = Char.ToLower(keyChar);
            if (lower != keyChar)
            {
                modifierKeys |= ModifierKey.Shift;
            }
            var keyboardKey = lower.GetKeyboardKey(modifierKeys);
            // Events only collect here; SendKeyboardShortcuts posts them in order and then clears
            // the list.
            this.keyEvents.Add(new KeyEvent(keyboardKey.VirtualKeyCode, keyboardKey.ModifierKey));
        }

        public void AddKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None)
        {
            this.keyEvents.Add(new KeyEvent(virtualKeyCode, modifierKeys));
        }
        public void LaunchConfigTool(String arguments)
        {
            try
            {
                var configTool = "config-tool";
                // The argument string is passed to bash as it stands and is not quoted.
                var result = ShellExecute("open -a '" + configTool + "' -F --args " + arguments, out var stdout, out var stderr);
                if (result != 0)
                {
                    Tracer.Trace("Error: " + stderr, TraceType.Warning);
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace("Error: " + ex.ToString());
            }
        }
        public void LaunchTroubleShooter()
        {
            Helpers.StartProcess(Path.Combine(Path.GetDirectoryName(Helpers.GetZalbevanBinaryDirectory()), "teams-troubleshooter", "ui", "ms-teams-troubleshooter-desktop.app"), "");
        }

        public void ZipLogFilesToDesktop()
        {
            var str = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var path = Path.Combine(str);
            var binaryFolder = Helpers.GetZalbevanDataDirectory();
            var fileName1 = Path.Combine(binaryFolder, "Crash.log");
            // The zip file is named with the current time, so repeated runs do not overwrite one
            // another.
            var specialZipFileName = Path.Combine(path, "Zalbevan_" + Tracer.GetDateTime() + ".zip");
            var str2 = new[]
            {
        Path.Combine(binaryFolder, "Zalbevan.log"),
        Path.Combine(binaryFolder, "Zalbevan.log.previous")
      };
            // Creates the archive with the crash log first, then adds the main and previous logs
            // to it.
            ZipHelpers.ZipDirectory(specialZipFileName, fileName1);
            ZipHelpers.AddFilesToExistingZipArchive(specialZipFileName, str2);
        }

        public void ReleaseAllModKeyPresses()
        {
            // Releases all four modifiers at once to clear any left held down, and forgets their
            // recorded states.
            this.HoldModifierKey(ModifierKey.Shift | ModifierKey.Command | ModifierKey.Control | ModifierKey.Option, false);
            this.modifierKeyStates.Clear();
        }

        [Obsolete]
        public void RunAppleScript(String script)
        {
            try
            {
                var ret = new NSAppleScript(script).ExecuteAndReturnError(out var details);
                Tracer.Trace("AppleScript return value: " + ret?.StringValue + "; details:" + details?.ToString());
            }
            catch (Exception ex)
            {
                Tracer.Trace("AppleScript invocation failed:" + ex.ToString(), TraceType.Warning);
            }
        }

        public void HoldModifierKey(ModifierKey modifierKey, Boolean isPressed)
        {
            if (modifierKey == ModifierKey.None)
            {
                Tracer.Warning("Nothing to do - attempted to hold ModifierKey.None");
                return;
            }

            var state = isPressed ? "down" : "up";

            var retValue = new StringBuilder();
            _ = retValue.AppendLine("tell application \"System Events\"");
            // Each modifier flag becomes its own "key down/up" line inside one System Events
            // block.
            foreach (var modifierKeyName in this.ModifierKeysToAppleScriptStrings(modifierKey))
            {
                _ = retValue.AppendLine($"    key {state} {modifierKeyName}");
            }
            _ = retValue.AppendLine("end tell");
            var script = retValue.ToString();

            // Returns quietly when the script ran; any failure is only logged.
            if (AppleScript.TryRun(script))
            {
                return;
            }

            Tracer.Warning($"HoldModifierKey() fallback didn't work for script: '{script}'");
        }

        private IEnumerable<String> ModifierKeysToAppleScriptStrings(ModifierKey modifierKey)
        {
            if (modifierKey.HasFlag(ModifierKey.Shift))
            {
                yield return "shift";
            }
            if (modifierKey.HasFlag(ModifierKey.Command))
            {
                yield return "command";
            }
            if (modifierKey.HasFlag(ModifierKey.Control))
            {
                yield return "control";
            }
            if (modifierKey.HasFlag(ModifierKey.Option))
            {
                yield return "option";
            }
            // Alt and AltGr map to Option as well, so "option" may appear twice when both are set.
            if (modifierKey.HasFlag(ModifierKey.AltGr) || modifierKey.HasFlag(ModifierKey.Alt))
            {
                yield return "option";
            }
        }

        [Obsolete]
        public void HoldModifierKey(VirtualKeyCode virtualKeyCode, Boolean isPressed)
        {
            // An unmapped key code gives an empty name, making a script that cannot run.
            var modifierKeyName = this.VirtualKeyCodeModifierToAppleScriptString(virtualKeyCode);
            var state = isPressed ? "down" : "up";

            var script = "tell application \"System Events\" to key " + state + " " + modifierKeyName;
            if (AppleScript.TryRun(script))
            {
                return;
            }

            Tracer.Warning($"HoldModifierKey() fallback didn't work for script: '{script}'");
        }

        [Obsolete]
        public String VirtualKeyCodeModifierToAppleScriptString(VirtualKeyCode virtualKeyCode)
        {
            switch (virtualKeyCode)
            {
                case VirtualKeyCode.Shift:
                case VirtualKeyCode.LeftShift:
                case VirtualKeyCode.RightShift:
                    return "shift";
                case VirtualKeyCode.Control:
                case VirtualKeyCode.LeftControl:
                case VirtualKeyCode.RightControl:
                    return "control";
                case VirtualKeyCode.Menu:
                case VirtualKeyCode.LeftMenu:
                case VirtualKeyCode.RightMenu:
                    return "option";
                case VirtualKeyCode.Command:
                case VirtualKeyCode.RightCommand:
                    return "command";
                default:
                    return "";
            }
        }

        public Int32 ShellExecute(String command, out String stdout, out String stderr)
        {
            try
            {
                using (var task = new NSTask())
                using (var stdOutPipe = new NSPipe())
                using (var stdErrPipe = new NSPipe())
                {
                    // The command runs through "bash -c", so callers must quote any argument taken
                    // from outside.
                    task.LaunchPath = "/bin/bash";
                    task.Arguments = new String[]
                    {
                    "-c",
                    command
                    };

                    task.StandardOutput = stdOutPipe;
                    task.StandardError = stdErrPipe;
                    task.Launch();
                    // Both outputs are read while the process runs, so a child that fills a pipe
                    // buffer is not left waiting for a reader.
                    var stdErrRead = System.Threading.Tasks.Task.Run(() => stdErrPipe.ReadHandle.ReadDataToEndOfFile().ToString());
                    stdout = stdOutPipe.ReadHandle.ReadDataToEndOfFile().ToString();
                    task.WaitUntilExit();
                    stdOutPipe.ReadHandle.CloseFile();
                    stdOutPipe.WriteHandle.CloseFile();
                    stderr = stdErrRead.Result;
                    stdErrPipe.ReadHandle.CloseFile();
                    stdErrPipe.WriteHandle.CloseFile();

                    return task.TerminationStatus;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Could not execute shell command");
                // Both out values are null and the result is 1 on any exception, so callers must
                // check the result before using stdout.
                stderr = stdout = null;
                return 1;
            }
        }

        private static String QuoteForShell(String value)
        {
            // Wraps the value in single quotes and turns each ' into '\'' so bash reads it as one
            // literal word; null becomes ''.
            return "'" + (value ?? String.Empty).Replace("'", "'\\''") + "'";
        }

        public Int32 GetKeyboardLayout()
        {
            var macLayoutId = KeyboardLayout.CurrentKeyboardLayout;
            // On a failed conversion the warning is logged and winLayoutId is returned as it was
            // left by the converter.
            if (!VirtualKeyCodesConverter.TryConvertMacLayoutIdToWinLayoutId(macLayoutId, out Int32 winLayoutId))
            {
                Tracer.Warning($"VirtualKeyCodesConverter.TryConvertMacLayoutIdToWinLayoutId failed for: {macLayoutId}!");
            }

            return winLayoutId;
        }

        [Obsolete]
        public Boolean ChangeKeyboardLayout(Int32 keyboardLayoutId)
        {
            // There is no need to change keyboard layout on MAC, we return false for not required or true for required for backward compatibility
            return false;
        }

        [Obsolete]
        public Boolean TryChangeKeyboardLayout(Int32 keyboardLayoutId, out Int32 previousNativeKeyboardLayoutId)
        {
            previousNativeKeyboardLayoutId = GetKeyboardLayout();

            // There is no need to change keyboard layout on MAC, we return false for not required or true for required for backward compatibility
            return false;
        }

        [Obsolete]
        public Boolean ChangeNativeKeyboardLayout(Int32 nativeKeyboardLayoutId)
        {
            // There is no need to change keyboard layout on MAC, we return false for not required or true for required for backward compatibility
            return false;
        }

        [Obsolete]
        public Boolean SendKeyboardShortcut(Char c, ModifierKey modifierKeys, Int32 keyboardLayoutId)
        {
            return this.SendKeyboardShortcut(c, modifierKeys, 0, new KeyboardShortcutSettings());
        }

        public Boolean SendKeyboardShortcut(Char c, ModifierKey modifierKeys, Int32 keyboardLayoutId, KeyboardShortcutSettings keyboardShortcutSettings)
        {
            return this.SendKeyboardShortcutAsNativeKeyboard(this.GetVirtualKeyCode(c), modifierKeys, keyboardLayoutId, keyboardShortcutSettings);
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

        public Boolean SendKeyboardShortcutAsNativeKeyboard(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId, KeyboardShortcutSettings keyboardShortcutSettings)
        {
            // Zero or negative means "use the current layout".
            if (keyboardLayoutId <= 0)
            {
                keyboardLayoutId = this.GetKeyboardLayout();
            }

            if (virtualKeyCode != VirtualKeyCode.None)
            {
                this.SendKeyboardShortcutWithPressType(virtualKeyCode, modifierKeys, keyboardLayoutId, PressType.LocalizedKeyboardShortcut, keyboardShortcutSettings);
            }
            else
            {
                // With no main key, only the modifiers are pressed and released through
                // AppleScript, waiting the configured delay between the two.
                this.HoldModifierKey(modifierKeys, true);
                Thread.Sleep(keyboardShortcutSettings.DelayBetweenKeyDownAndUp); // Some apps require a small delay between down and up
                this.HoldModifierKey(modifierKeys, false);
            }

            // Always true, as sending happens later on the queue and its result is not reported
            // back.
            return true; // Keyboard shortcuts are now sent via separate queue, we don't have error codes anymore
        }

        public Boolean SendKeyboardEventAsNativeKeyboard(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId, Boolean isPressed)
        {
            if (keyboardLayoutId <= 0)
            {
                keyboardLayoutId = this.GetKeyboardLayout();
            }

            if (virtualKeyCode != VirtualKeyCode.None)
            {
                this.SendKeyboardShortcutWithPressType(virtualKeyCode, modifierKeys, keyboardLayoutId, isPressed ? PressType.KeyDown : PressType.KeyUp);
            }
            else
            {
                this.HoldModifierKey(modifierKeys, isPressed);
            }

            return true; // Keyboard shortcuts are now sent via separate queue, we don't have error codes anymore
        }

        public void SendKeyboardShortcut(Char keyChar, ModifierKey modifierKeys = ModifierKey.None)
        {
            if (Char.IsUpper(keyChar))
            {
                keyChar = Char.ToLower(keyChar);
                modifierKeys |= ModifierKey.Shift;
            }

            var keyboardKey = keyChar.GetKeyboardKey(modifierKeys);
            this.SendKeyboardShortcut(keyboardKey);
        }

        public void SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None)
        {
            switch (virtualKeyCode)
            {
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
                case VirtualKeyCode.MediaPreviousTrack:
                    this.SendMultimediaKey(NX_KEYTYPE.PREVIOUS);
                    break;

                default:
                    this.SendKeyboardShortcut(new KeyboardKey(virtualKeyCode, modifierKeys));
                    break;
            }
        }

        public void SendKeyboardShortcut(KeyboardKey key)
        {
            // Posted right away on the calling thread, skipping the queue, so it can overtake
            // shortcuts still waiting there.
            using (var keyEvent = new KeyEvent(key.VirtualKeyCode, key.ModifierKey))
            {
                keyEvent.Post();
            }
        }

        [Obsolete]
        public void SendKeyboardShortcutWithPressType(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, PressType pressType)
        {
            this.SendKeyboardShortcutWithPressType(virtualKeyCode, modifierKeys, 0, pressType, new KeyboardShortcutSettings());
        }

        public void SendKeyboardShortcutWithPressType(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId, PressType pressType)
        {
            this.SendKeyboardShortcutWithPressType(virtualKeyCode, modifierKeys, keyboardLayoutId, pressType, new KeyboardShortcutSettings());
        }

        public void SendKeyboardShortcutWithPressType(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId, PressType pressType, KeyboardShortcutSettings keyboardShortcutSettings)
        {
            // Events are posted one at a time, in enqueue order, on the queue's background thread.
            this.keyEventQueue.Enqueue(new KeyEvent(virtualKeyCode, modifierKeys, keyboardLayoutId, pressType, keyboardShortcutSettings));
        }

        private void ProcessKeyEventQueue(KeyEvent keyEvent)
        {
            // Disposing right after posting means a KeyEvent handed to the queue must not be used
            // again by the caller.
            keyEvent.Post();

            // Explicitly dispose NSEvents while running on our background thread
            keyEvent.Dispose();
        }

        private void SendKeyboardShortcut(KeyEvent keyEvent)
        {
            keyEvent.Post();

            keyEvent.Dispose();
        }

        public void SendKeyboardShortcut(String shortcut, ModifierKey modifierKeys)
        {
        }

        public void SendKeyboardShortcut(String shortcut, CultureInfo cultureInfo)
        {
            Tracer.Error("[NativeMethodsMac] SendKeyboardShortcut(string) is deprecated for the Mac plugin interface. Use SendChar() for simple ASCII characters or SendString() for complex strings, including use of modifier keys.");
        }

        public void SendChar(Char c)
        {
            this.SendString(c.ToString());
        }
        public void SendString(String text)
        {
            if (String.IsNullOrEmpty(text))
            {
                Tracer.Warning("[NativeMethodsMac] SendString() invoked with no text");
                return;
            }

            // Each character is posted as a key-down event with key code 0 carrying the character
            // as Unicode text, so layout and modifiers do not matter; no key-up event is sent.
            using (var source = new CGEventSource(0))
            {
                foreach (Char ch in text)
                {
                    using (var eventDown = new CGEvent(source, (UInt16)0, true))
                    {
                        try
                        {
                            eventDown.SetUnicodeString(ch.ToString());
                            CGEvent.Post(eventDown, CGEventTapLocation.AnnotatedSessionEventTap);
                        }
                        catch (Exception)
                        {
                            Tracer.Warning($"[NativeMethodsMac] SendString() failed Character append. Continuing...");

                        }
                    }

                }
            }


        }

        public void SendKeyboardShortcuts()
        {
            // Each event is disposed once posted, so the list must be cleared afterwards and never
            // posted twice.
            foreach (var s in this.keyEvents)
            {
                this.SendKeyboardShortcut(s);
            }
            this.keyEvents.Clear();
        }

        private VirtualKeyCode GetVirtualKeyCode(Char keyChar)
        {
            if (keyChar.EqualsNoCase('a'))
            {
                return VirtualKeyCode.A;
            }
            if (keyChar.EqualsNoCase('b'))
            {
                return VirtualKeyCode.B;
            }
            if (keyChar.EqualsNoCase('c'))
            {
                return VirtualKeyCode.C;
            }
            if (keyChar.EqualsNoCase('d'))
            {
                return VirtualKeyCode.D;
            }
            if (keyChar.EqualsNoCase('e'))
            {
                return VirtualKeyCode.E;
            }
            if (keyChar.EqualsNoCase('f'))
            {
                return VirtualKeyCode.F;
            }
            if (keyChar.EqualsNoCase('g'))
            {
                return VirtualKeyCode.G;
            }
            if (keyChar.EqualsNoCase('h'))
            {
                return VirtualKeyCode.H;
            }
            if (keyChar.EqualsNoCase('i'))
            {
                return VirtualKeyCode.I;
            }
            if (keyChar.EqualsNoCase('j'))
            {
                return VirtualKeyCode.J;
            }
            if (keyChar.EqualsNoCase('k'))
            {
                return VirtualKeyCode.K;
            }
            if (keyChar.EqualsNoCase('l'))
            {
                return VirtualKeyCode.L;
            }
            if (keyChar.EqualsNoCase('m'))
            {
                return VirtualKeyCode.M;
            }
            if (keyChar.EqualsNoCase('n'))
            {
                return VirtualKeyCode.N;
            }
            if (keyChar.EqualsNoCase('o'))
            {
                return VirtualKeyCode.O;
            }
            if (keyChar.EqualsNoCase('p'))
            {
                return VirtualKeyCode.P;
            }
            if (keyChar.EqualsNoCase('q'))
            {
                return VirtualKeyCode.Q;
            }
            if (keyChar.EqualsNoCase('r'))
            {
                return VirtualKeyCode.R;
            }
            if (keyChar.EqualsNoCase('s'))
            {
                return VirtualKeyCode.S;
            }
            if (keyChar.EqualsNoCase('t'))
            {
                return VirtualKeyCode.T;
            }
            if (keyChar.EqualsNoCase('u'))
            {
                return VirtualKeyCode.U;
            }
            if (keyChar.EqualsNoCase('v'))
            {
                return VirtualKeyCode.V;
            }
            if (keyChar.EqualsNoCase('w'))
            {
                return VirtualKeyCode.W;
            }
            if (keyChar.EqualsNoCase('x'))
            {
                return VirtualKeyCode.X;
            }
            if (keyChar.EqualsNoCase('y'))
            {
                return VirtualKeyCode.Y;
            }
            if (keyChar.EqualsNoCase('z'))
            {
                return VirtualKeyCode.Z;
            }
            if (keyChar.EqualsNoCase('0'))
            {
                return VirtualKeyCode.N0;
            }
            if (keyChar.EqualsNoCase('1'))
            {
                return VirtualKeyCode.N1;
            }
            if (keyChar.EqualsNoCase('2'))
            {
                return VirtualKeyCode.N2;
            }
            if (keyChar.EqualsNoCase('3'))
            {
                return VirtualKeyCode.N3;
            }
            if (keyChar.EqualsNoCase('4'))
            {
                return VirtualKeyCode.N4;
            }
            if (keyChar.EqualsNoCase('5'))
            {
                return VirtualKeyCode.N5;
            }
            if (keyChar.EqualsNoCase('6'))
            {
                return VirtualKeyCode.N6;
            }
            if (keyChar.EqualsNoCase('7'))
            {
                return VirtualKeyCode.N7;
            }
            if (keyChar.EqualsNoCase('8'))
            {
                return VirtualKeyCode.N8;
            }
            if (keyChar.EqualsNoCase('9'))
            {
                return VirtualKeyCode.N9;
            }
            if (keyChar.EqualsNoCase(','))
            {
                return VirtualKeyCode.OemComma;
            }
            if (keyChar.EqualsNoCase('.'))
            {
                return VirtualKeyCode.OemPeriod;
            }
            if (keyChar.EqualsNoCase('\''))
            {
                return VirtualKeyCode.Oem7; // Oem7 in America
            }
            if (keyChar.EqualsNoCase('"'))
            {
                return VirtualKeyCode.Oem2;
            }
            if (keyChar.EqualsNoCase('/'))
            {
                return VirtualKeyCode.Oem2;
            }
            if (keyChar.EqualsNoCase(' '))
            {
                return VirtualKeyCode.Space;
            }
            if (keyChar.EqualsNoCase('-'))
            {
                return VirtualKeyCode.OemMinus;
            }
            if (keyChar.EqualsNoCase('_'))
            {
                return VirtualKeyCode.OemMinus;
            }
            if (keyChar.EqualsNoCase(':'))
            {
                return VirtualKeyCode.Oem1;
            }
            if (keyChar.EqualsNoCase(';'))
            {
                return VirtualKeyCode.Oem1;
            }
            if (keyChar.EqualsNoCase('('))
            {
                return VirtualKeyCode.N9;
            }
            if (keyChar.EqualsNoCase(')'))
            {
                return VirtualKeyCode.N0;
            }
            if (keyChar.EqualsNoCase('%'))
            {
                return VirtualKeyCode.N5;
            }
            if (keyChar.EqualsNoCase('='))
            {
                return VirtualKeyCode.Oemplus;
            }

            if (keyChar.EqualsNoCase('<'))
            {
                return VirtualKeyCode.OemBackslash;
            }

            if (keyChar.EqualsNoCase('>'))
            {
                return VirtualKeyCode.OemPeriod;
            }

            if (keyChar.EqualsNoCase('?'))
            {
                return VirtualKeyCode.Oem2;
            }

            if (keyChar.EqualsNoCase('['))
            {
                return VirtualKeyCode.Oem4;
            }

            if (keyChar.EqualsNoCase(']'))
            {
                return VirtualKeyCode.Oem6;
            }

            if (keyChar.EqualsNoCase('|'))
            {
                return VirtualKeyCode.OemBackslash;
            }

            if (keyChar.EqualsNoCase('+'))
            {
                return VirtualKeyCode.Oemplus;
            }

            if (keyChar.EqualsNoCase('&'))
            {
                return VirtualKeyCode.N7;
            }

            if (keyChar.EqualsNoCase('*'))
            {
                return VirtualKeyCode.N8;
            }

            if (keyChar.EqualsNoCase('$'))
            {
                return VirtualKeyCode.N4;
            }

            if (keyChar.EqualsNoCase('{'))
            {
                return VirtualKeyCode.Oem4;
            }

            if (keyChar.EqualsNoCase('}'))
            {
                return VirtualKeyCode.Oem6;
            }

            Tracer.Warning($"GetVirtualKeyCode('{keyChar}') returned VirtualKeyCode.None");
            return VirtualKeyCode.None;
        }

        private Boolean IsVirtualKeyMultimediaKey(VirtualKeyCode virtualKeyCode)
        {
            if (virtualKeyCode == VirtualKeyCode.VolumeUp)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.VolumeDown)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.VolumeMute)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.MediaPlayPause)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.MediaNextTrack)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.MediaStop)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.MediaPreviousTrack)
            {
                return true;
            }
            return false;
        }
        private Boolean IsVirtualKeyCodeModifierKey(VirtualKeyCode virtualKeyCode)
        {
            if (virtualKeyCode == VirtualKeyCode.Shift)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.RightShift)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.Command)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.RightCommand)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.Control)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.RightControl)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.Option)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.RightOption)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.Menu)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.RightMenu)
            {
                return true;
            }
            if (virtualKeyCode == VirtualKeyCode.CapsLock)
            {
                return true;
            }
            return false;
        }

        public void SendMultimediaKey(NX_KEYTYPE key)
        {
            // Down and up are posted back to back in one main-thread callback, so a media key
            // press is never left half sent.
            this.RunOnMainThreadAsync(() => {
                this.MultimediaKeyPress((UInt32)key, true);
                this.MultimediaKeyPress((UInt32)key, false);
            });
        }

        private void MultimediaKeyPress(UInt32 key, Boolean isPressed)
        {
            // A system-defined NSEvent is built on the main thread and only its CGEvent handle is
            // posted; if creation yields no handle (0) nothing is posted.
            IntPtr cgEvent = 0;
            // The same value goes into the modifier flags and the low 16 bits of data1: 2560
            // (0xA00) marks key down and 2816 (0xB00) marks key up.
            var nsEventModifierFlags = (NSEventModifierMask)(isPressed ? 2560 : 2816);
            // data1 packs the key type into the high 16 bits above the down/up flags, e.g.
            // SOUND_UP (0) pressed gives 0x00000A00 and PLAY (16) released gives 0x00100B00.
            var data1 = (IntPtr)(UInt32)((IntPtr)key << 16 | (isPressed ? 2560 : 2816));

            this.RunOnMainThread(() =>
            {
                // Subtype 8 together with the packed data1 is what turns this system-defined event
                // into a media key press.
                cgEvent = AppKit.NSEvent.OtherEvent(NSEventType.SystemDefined, new CGPoint(0, 0), nsEventModifierFlags, 0, 0, null, 8, data1, -1).CGEvent;
            });
            if (cgEvent == 0)
            {
                return;
            }

            NativeMac.CGEventPost(0, cgEvent);
        }

        public void SendKeyboardEvent(Boolean isPressed, VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None)
        {
            // Media keys act only on press; their release is dropped, as SendMultimediaKey sends
            // both halves at once. MediaStop counts as a media key but matches no case, so it
            // sends nothing.
            if (this.IsVirtualKeyMultimediaKey(virtualKeyCode) && isPressed)
            {
                switch (virtualKeyCode)
                {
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
                    case VirtualKeyCode.MediaPreviousTrack:
                        this.SendMultimediaKey(NX_KEYTYPE.PREVIOUS);
                        break;
                }
            }
            else if (this.IsVirtualKeyCodeModifierKey(virtualKeyCode))
            {
                var alreadyPressed = false;
                // TryGetValue leaves false for a key seen for the first time, so an unknown
                // modifier counts as released.
                this.modifierKeyStates.TryGetValue(virtualKeyCode, out alreadyPressed);
                // Down and up are sent only when the recorded state changes, so repeated presses
                // or releases of one modifier are ignored.
                if (isPressed)
                {
                    if (alreadyPressed == false)
                    {
                        this.modifierKeyStates[virtualKeyCode] = true;
                        this.HoldModifierKey(virtualKeyCode, true);
                    }
                }
                else if (alreadyPressed)
                {
                    this.modifierKeyStates[virtualKeyCode] = false;
                    this.HoldModifierKey(virtualKeyCode, false);
                }
            }
            else
            {
                // Other keys go through the key event queue without a layout id, so the layout in
                // use at the moment is looked up later.
                if (isPressed)
                {
                    this.SendKeyboardShortcutWithPressType(virtualKeyCode, modifierKeys, PressType.KeyDown);
                }
                else
                {
                    this.SendKeyboardShortcutWithPressType(virtualKeyCode, modifierKeys, PressType.KeyUp);
                }
            }
        }

        private CGMouseButton GetCGMouseButton(MouseButton mouseButton)
        {
            switch (mouseButton)
            {
                case MouseButton.Left:
                    return CGMouseButton.Left;

                case MouseButton.Middle:
                    return CGMouseButton.Center;

                case MouseButton.Right:
                    return CGMouseButton.Right;
            }
            return CGMouseButton.Left;
        }

        private (CGEventType, CGEventType) GetCGEventTypeUpdDown(MouseButton mouseButton)
        {
            switch (mouseButton)
            {
                case MouseButton.Left:
                    return (CGEventType.LeftMouseDown, CGEventType.LeftMouseUp);

                case MouseButton.Middle:
                    return (CGEventType.OtherMouseDown, CGEventType.OtherMouseUp);

                case MouseButton.Right:
                    return (CGEventType.RightMouseDown, CGEventType.RightMouseUp);
            }
            return (CGEventType.LeftMouseDown, CGEventType.LeftMouseUp);
        }

        public void MouseButtonDown(MouseButton mouseButton)
        {
            var mouseButton2 = this.GetCGMouseButton(mouseButton);
            CGEventType value;
            CGEventType item;
            (value, item) = this.GetCGEventTypeUpdDown(mouseButton);
            CGEventType type = value;
            // A blank event is created only to read the current pointer location, then released
            // before the button event is built.
            var locationEvent = NativeMac.CGEventCreate(IntPtr.Zero);
            var currentMouseLocation = NativeMac.CGEventGetLocation(locationEvent);
            // Every event created through the native API must be released here, because nothing
            // else owns it.
            NativeMac.CFReleaseWithCheck(locationEvent);
            var mouseEvent = NativeMac.CGEventCreateMouseEvent(IntPtr.Zero, type, currentMouseLocation, mouseButton2);
            NativeMac.CGEventPost(0, mouseEvent);
            NativeMac.CFReleaseWithCheck(mouseEvent);
        }

        public void MouseButtonUp(MouseButton mouseButton)
        {
            var mouseButton2 = this.GetCGMouseButton(mouseButton);
            CGEventType value;
            (_, value) = this.GetCGEventTypeUpdDown(mouseButton);
            var locationEvent = NativeMac.CGEventCreate(IntPtr.Zero);
            var currentMouseLocation = NativeMac.CGEventGetLocation(locationEvent);
            NativeMac.CFReleaseWithCheck(locationEvent);
            var mouseEvent = NativeMac.CGEventCreateMouseEvent(IntPtr.Zero, value, currentMouseLocation, mouseButton2);
            NativeMac.CGEventPost(0, mouseEvent);
            NativeMac.CFReleaseWithCheck(mouseEvent);
        }

        public void MouseMove(Int32 dx, Int32 dy)
        {
            this.RunOnMainThreadAsync(() =>
            {
                var mouseEvent = NativeMac.CGEventCreate(IntPtr.Zero);
                var currentMouseLocation = NativeMac.CGEventGetLocation(mouseEvent);
                NativeMac.CFReleaseWithCheck(mouseEvent);

                // The new position is the current pointer position plus the offset, with no
                // clamping to screen bounds.
                var newMouseLocation = currentMouseLocation;
                newMouseLocation.x += dx;
                newMouseLocation.y += dy;

                var mouseEvent2 = NativeMac.CGEventCreateMouseEvent(IntPtr.Zero, CGEventType.MouseMoved, newMouseLocation, CGMouseButton.Left);
                NativeMac.CGEventPost(0, mouseEvent2);
                NativeMac.CFReleaseWithCheck(mouseEvent2);
            });
        }

        public void MouseWheelMove(Int32 ticks)
        {
            this.RunOnMainThreadAsync(() =>
            {
                // One wheel axis, counted in lines; a positive tick count scrolls one way and a
                // negative count the other.
                var scrollEvent = NativeMac.CGEventCreateScrollWheelEvent(IntPtr.Zero, CGScrollEventUnit.Line, 1u, ticks);
                // Flags are set explicitly to "no modifiers" so that modifiers currently held do
                // not turn this into a horizontal or zoom scroll.
                NativeMac.CGEventSetFlags(scrollEvent, NativeMac.MapWinModKeysToMacMask(ModifierKey.None));
                NativeMac.CGEventPost(0, scrollEvent);
                NativeMac.CFReleaseWithCheck(scrollEvent);
            });
        }

        public void MouseHorizontalWheelMove(Int32 ticks)
        {
            var scrollEvent = NativeMac.CGEventCreateScrollWheelEvent(IntPtr.Zero, CGScrollEventUnit.Line, 1u, ticks);
            // A shift flag on a vertical scroll event is used to get horizontal scrolling.
            NativeMac.CGEventSetFlags(scrollEvent, NativeMac.MapWinModKeysToMacMask(ModifierKey.Shift));
            NativeMac.CGEventPost(0, scrollEvent);
            NativeMac.CFReleaseWithCheck(scrollEvent);
        }

        public void MouseClick(MouseButton mouseButton)
        {
            var mouseButton2 = this.GetCGMouseButton(mouseButton);
            (CGEventType item, CGEventType item2) = this.GetCGEventTypeUpdDown(mouseButton);
            var locationEvent = NativeMac.CGEventCreate(IntPtr.Zero);
            var currentMouseLocation = NativeMac.CGEventGetLocation(locationEvent);
            NativeMac.CFReleaseWithCheck(locationEvent);
            // Both events are created before either is posted, so the up event carries the same
            // location and button as the down event.
            var nativeDown = NativeMac.CGEventCreateMouseEvent(IntPtr.Zero, item, currentMouseLocation, mouseButton2);
            var nativeUp = NativeMac.CGEventCreateMouseEvent(IntPtr.Zero, item2, currentMouseLocation, mouseButton2);
            NativeMac.CGEventPost(0, nativeDown);
            NativeMac.CGEventPost(0, nativeUp);
            NativeMac.CFReleaseWithCheck(nativeDown);
            NativeMac.CFReleaseWithCheck(nativeUp);
        }

        public void MouseDoubleClick(MouseButton mouseButton)
        {
            var mouseButton2 = GetCGMouseButton(mouseButton);
            (CGEventType item, CGEventType item2) = GetCGEventTypeUpdDown(mouseButton);
            var locationEvent = NativeMac.CGEventCreate(IntPtr.Zero);
            var currentMouseLocation = NativeMac.CGEventGetLocation(locationEvent);
            NativeMac.CFReleaseWithCheck(locationEvent);
            var downClick = NativeMac.CGEventCreateMouseEvent(IntPtr.Zero, item, currentMouseLocation, mouseButton2);
            // Click state 2 marks every event posted from this one object as part of a double
            // click; changing only the type and posting again gives down, up, down, up at the same
            // spot.
            NativeMac.CGEventSetIntegerValueField(downClick, CGEventField.MouseEventClickState, 2L);
            NativeMac.CGEventPost(0, downClick);
            // The same event object is posted again after each type change, so it must be released
            // only once, after the last post.
            NativeMac.CGEventSetType(downClick, item2);
            NativeMac.CGEventPost(0, downClick);
            NativeMac.CGEventSetType(downClick, item);
            NativeMac.CGEventPost(0, downClick);
            NativeMac.CGEventSetType(downClick, item2);
            NativeMac.CGEventPost(0, downClick);
            NativeMac.CFReleaseWithCheck(downClick);
        }

        public int[] GetProcessPorts(int processId)
        {
            var ports = new List<Int32>();

            // An unknown PID returns an empty array without running lsof.
            var process = NSRunningApplication.GetRunningApplication(processId);
            if (process == null)
            {
                return ports.ToArray();
            }

            // Run the 'lsof' command to find the listening ports for the process
            if (this.ShellExecute("lsof -nP +c 0", out var stdout, out var stderr) != 0)
            {
                Tracer.Trace($"Failed to run 'lsof': {stderr}", TraceType.Warning);
                throw new Exception();
            }
            // Lines with other than 10 columns, such as the header, and rows other than TCP sockets
            // (a file whose path holds a space) are skipped; a row with 10 columns but a PID that
            // cannot be parsed throws.
            var lines = stdout.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var columns = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length != 10 || columns[7] != "TCP")
                {
                    continue;
                }
                if (!Int32.TryParse(columns[1], out Int32 pid))
                {
                    throw new FormatException();
                }

                // Check if the process ID matches the specified process identifier
                if (pid != process.ProcessIdentifier)
                {
                    continue;
                }
                // The port is the text after the last ':' of the local address, the NAME column up
                // to any "->", e.g. "*:8080" gives 8080 and "127.0.0.1:52000->10.0.0.1:443" 52000;
                // a name with no ':' is parsed as it stands, and text that does not parse throws.
                var localAddress = columns[8].Split(new[] { "->" }, StringSplitOptions.None)[0];
                var delimiter = localAddress.LastIndexOf(':');
                if (Int32.TryParse(localAddress.Remove(0, delimiter + 1), out Int32 tempPort))
                {
                    ports.Add(tempPort);
                }
                else
                {
                    throw new FormatException();
                }
            }

            return ports.ToArray();
        }

        public string[] GetRunningProcessNames()
        {
            var runningApps = NSWorkspace.SharedWorkspace.RunningApplications;

            var processes = new List<String>();

            for (var i = 0; i < runningApps.Length; i++)
            {
                var runningApp = runningApps[i];
                processes.Add(runningApp.BundleIdentifier);
            }

            return processes.ToArray();
        }

        public NativeProcess[] GetRunningProcesses()
        {
            var runningApps = NSWorkspace.SharedWorkspace.RunningApplications;

            var processes = new List<NativeProcess>();

            for (var i = 0; i < runningApps.Length; i++)
            {
                var runningApp = runningApps[i];
                // The path is a file URL string, not a plain file system path; it is null when the
                // app reports no executable.
                var fullPath = runningApp.ExecutableUrl?.AbsoluteString;
                processes.Add(new NativeProcess(runningApp.ProcessIdentifier, -1, runningApp.BundleIdentifier, fullPath));
            }

            return processes.ToArray();
        }

        public Boolean IsProcessRunning(String processName)
        {
            foreach (var i in NSWorkspace.SharedWorkspace.RunningApplications)
            {
                // Matches on bundle id, not executable name, ignoring letter case.
                if (i.BundleIdentifier.EqualsNoCase(processName))
                {
                    return true;
                }
            }

            return false;
        }

        public Boolean IsProcessRunning(Int32 processId)
        {
            try
            {
                return NSRunningApplication.GetRunningApplication(processId) != null;
            }
            catch (Exception ex)
            {
                Tracer.Trace(ex, $"IsProcessRunning({processId}) failed");
                return false;
            }
        }

        public Int32 GetProcessId(String processName)
        {
            // Looks up by bundle id and returns the first match, or -1 when none is running.
            var nsrunningApplication = NSRunningApplication.GetRunningApplications(processName).FirstOrDefault();
            if (nsrunningApplication != null)
            {
                return nsrunningApplication.ProcessIdentifier;
            }

            return -1;
        }

        public Int32[] GetProcessIds(String processName)
        {
            if (String.IsNullOrEmpty(processName))
            {
                Tracer.Warning("GetProcessIds(processName) is null or empty!");
                return Array.Empty<Int32>();
            }

            try
            {
                // Entries whose bundle id matches in any letter case are selected, and negative
                // PIDs are dropped.
                return NSWorkspace.SharedWorkspace.RunningApplications
                                .Where(a => a is not null && a.BundleIdentifier.EqualsNoCase(processName))
                                .Select(a => a.ProcessIdentifier)
                                .Where(a => a >= 0)
                                .ToArray();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"GetProcessIds() failed for {processName}");

                return Array.Empty<Int32>();
            }
        }

        public Boolean IsProcessActive(Int32 processId)
        {
            var nsApplication = NSRunningApplication.GetRunningApplication(processId);
            if (nsApplication != null)
            {
                return nsApplication.Active;
            }

            return false;
        }

        public NativeProcess GetActiveProcess()
        {
            try
            {
                NativeProcess nativeProcess = null;
                // FrontmostApplication is read on the main thread; if it throws, the catch below
                // returns null.
                this.RunOnMainThread(() =>
                {
                    var activeApp = NSWorkspace.SharedWorkspace.FrontmostApplication;
                    var fullPath = activeApp.ExecutableUrl?.AbsoluteString;
                    nativeProcess = new NativeProcess(activeApp.ProcessIdentifier, -1, activeApp.BundleIdentifier, fullPath);
                });

                if (nativeProcess == null)
                {
                    Tracer.Error("GetActiveProcess() failed; nativeProcess is null!");
                }

                return nativeProcess;
            }
            catch (Exception ex)
            {
                Tracer.Error("GetActiveProcess() exception:", ex);

                return null;
            }
        }

        public String GetActiveProcessName()
        {
            try
            {
                String name = null;
                this.RunOnMainThread(() =>
                {
                    var activeApp = NSWorkspace.SharedWorkspace.FrontmostApplication;
                    name = activeApp.BundleIdentifier;
                });

                if (name == null)
                {
                    Tracer.Error("GetActiveProcessName() failed; name is null!");
                }

                return name;
            }
            catch (Exception ex)
            {
                Tracer.Error("GetActiveProcessName() exception:", ex);

                return null;
            }
        }

        public Int32 GetActiveProcessId()
        {
            // Unlike GetActiveProcess, this reads FrontmostApplication on the calling thread and
            // has no guard if it is null.
            var activeApp = NSWorkspace.SharedWorkspace.FrontmostApplication;
            return activeApp.ProcessIdentifier;
        }

        public void ActivateProcess(Int32 processId)
        {
            // A negative PID means "no app", and Finder is brought to the front instead.
            if (processId < 0)
            {
                this.ActivateSystemProcess();
                return;
            }

            var nsApplication = NSRunningApplication.GetRunningApplication(processId);
            if (nsApplication == null)
            {
                Tracer.Warning($"GetRunningApplication({processId}) returned null!");
                return;
            }

            // On failure, "open -b" is tried with the bundle id as a second attempt.
            if (nsApplication.Activate(NSApplicationActivationOptions.ActivateIgnoringOtherApps))
            {
                return;
            }

            Tracer.Warning($"NSRunningApplication.Activate(BundleId: '{nsApplication.BundleIdentifier}'/PID: '{processId}') failed!");
            Tracer.Warning("Using fallback method with Process.Start('/usr/bin/open'...)");

            Helpers.StartProcess("/usr/bin/open", $"-b \"{nsApplication.BundleIdentifier}\"");
        }

        public void ActivateProcess(String processName)
        {
            var ids = this.GetProcessIds(processName);
            // Every instance with that bundle id is activated in turn, so the last one in the list
            // ends up in front.
            for (var i = 0; i < ids.Length; i++)
            {
                this.ActivateProcess(ids[i]);
            }
        }

        public void ActivateSystemProcess()
        {
            try
            {
                var finderApp = NSRunningApplication.GetRunningApplications("com.apple.finder").FirstOrDefault();
                if (finderApp == null)
                {
                    Tracer.Warning("Could not find Finder in NSRunningApplication.GetRunningApplications()");
                    return;
                }

                _ = finderApp.Activate(NSApplicationActivationOptions.ActivateIgnoringOtherApps);
            }
            catch (Exception ex)
            {
                Tracer.Error("ActivateSystemProcess() exception:", ex);
            }
        }

        // Media Control
        public void SystemVolumeToggleMute()
        {
            this.SendMultimediaKey(NX_KEYTYPE.MUTE);
        }

        public void SystemVolumeUp()
        {
            this.SendMultimediaKey(NX_KEYTYPE.SOUND_UP);
        }

        public void SystemVolumeDown()
        {
            this.SendMultimediaKey(NX_KEYTYPE.SOUND_DOWN);
        }

        public void MediaPlayPause()
        {
            this.SendMultimediaKey(NX_KEYTYPE.PLAY);
        }

        public void MediaStop()
        {
        }

        public void MediaNextTrack()
        {
            this.SendMultimediaKey(NX_KEYTYPE.NEXT);
        }

        public void MediaPrevTrack()
        {
            this.SendMultimediaKey(NX_KEYTYPE.PREVIOUS);
        }

        // Applications
        public NativeApplication[] GetInstalledApplications()
        {
            // The search order sets which copy of a same-named app is kept, as the first one found
            // wins.
            var installChildFolders = new[]
            {
        "/Applications",
        "/Users/Shared",
        Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData )
      };

            var applications = new List<NativeApplication>();
            for (var i = 0; i < installChildFolders.Length; i++)
            {
                var location = installChildFolders[i];
                if (!this.TryGetApplications(applications, location, 0))
                {
                    Tracer.Warning("TryGetApplications( " + location + " ) failed for some reason!");
                }
            }

            // Sorted by display name for display; the extra list copy does not change the result.
            return applications.OrderBy(a => a.DisplayName).ToList().ToArray();
        }

        private Boolean TryGetApplications(List<NativeApplication> applications, String folderPath, Int32 level)
        {
            try
            {
                // Searching stops below depth 2 under each root, e.g. /Applications/A/B/X.app is
                // found but deeper bundles are not.
                if (level > 2)
                {
                    return false;
                }

                foreach (var text in Directory.EnumerateDirectories(folderPath))
                {
                    // Folders ending in ".app" are treated as bundles and are not searched into,
                    // so apps nested inside other bundles are never listed.
                    if (text.EndsWith(".app"))
                    {
                        if (text.ContainsNoCase("luminar 3"))
                        {
                            continue;
                        }

                        var nativeApplication = this.GetApplication(text);
                        if (nativeApplication != null)
                        {
                            // Duplicates are judged by display name only, so the first folder in
                            // the search order wins; two different apps sharing a name keep only
                            // one entry.
                            if (applications.Find(a => a.DisplayName == nativeApplication.DisplayName) != null)
                            {
                                continue;
                            }

                            applications.Add(nativeApplication);
                        }
                    }
                    else
                    {
                        // The result of the recursive call is ignored; a failure in a subfolder
                        // does not fail the parent.
                        this.TryGetApplications(applications, text, level + 1);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error("TryGetApplications() exception:", ex);

                return false;
            }
        }

        public Boolean TryGetInstalledApplicationsPath(String folderPath, Int32 level, List<String> list)
        {
            try
            {
                if (level > 2)
                {
                    return false;
                }

                foreach (var text in Directory.EnumerateDirectories(folderPath))
                {
                    if (text.EndsWith(".app"))
                    {
                        if (text.ContainsNoCase("luminar 3"))
                        {
                            continue;
                        }

                        // Paths are compared exactly, so the same folder reached by two routes is
                        // listed only once.
                        if (list.Contains(text))
                        {
                            continue;
                        }

                        list.Add(text);
                    }
                    else
                    {
                        this.TryGetInstalledApplicationsPath(text, level + 1, list);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error("TryGetApplications() exception:", ex);

                return false;
            }
        }

        private NativeApplication GetApplication(String applicationPath)
        {
            try
            {
                var nsbundle = new NSBundle(applicationPath);
                var bundleId = nsbundle.BundleIdentifier;

                if (bundleId.IsNullOrEmpty())
                {
                    Tracer.Warning("Application skipped (empty bundle id): " + applicationPath);
                    return null;
                }

                var infoDictionary = nsbundle.InfoDictionary;

                if (infoDictionary == null)
                {
                    Tracer.Warning("Application skipped (nil info dictionary): " + applicationPath);
                    return null;
                }

                // Bundles without CFBundleDisplayName are skipped entirely, even when they have a
                // bundle id and an icon.
                if (!infoDictionary.TryGetValue(this.bundleDisplayNameKey, out var nsObj))
                {
                    Tracer.Warning($"Application '{applicationPath}' infoDictionary didn't contain '{this.bundleDisplayNameKey}'");

                    return null;
                }

                // Without CFBundleIconName, the display name takes its place; appName below is
                // read from the icon name first, so it comes from CFBundleIconName whenever that
                // key is present.
                if (!infoDictionary.TryGetValue(this.bundleIconNameKey, out var obj))
                {
                    Tracer.Warning($"Application '{applicationPath}' infoDictionary didn't contain '{this.bundleIconNameKey}' AND '{this.bundleDisplayNameKey}' was:('{nsObj}')");
                    obj = nsObj;
                }
                var bundleIconName = obj.Description;
                var appNsObjDesc = nsObj.Description;

                // A missing icon is only logged; the application is still returned, with iconBytes
                // set to null.
                if (!this.TryGetApplicationIcon(nsbundle, out var iconBytes))
                {
                    Tracer.Warning($"Application '{nsbundle}' didn't have any icons");
                }

                String appName;
                if (!String.IsNullOrEmpty(bundleIconName))
                {
                    appName = bundleIconName;
                }
                else if (!String.IsNullOrEmpty(appNsObjDesc))
                {
                    appName = appNsObjDesc;
                }
                else
                {
                    Tracer.Warning($"Application '{nsbundle.BundlePath}'; all app names were null/empty");
                    return null;
                }

                var highResIconPath = nsbundle.BundlePath;

                return new NativeApplication(
                    appName,
                    String.Empty,
                    bundleId,
                    iconBytes,
                    highResIconPath,
                    appName,
                    highResIconPath + "/Contents/Resources/GenericApplicationIcon.icns"
                );
            }
            catch (Exception ex)
            {
                Tracer.Error("GetApplication() exception:", ex);

                return null;
            }
        }

        public void ClearApplicationIconsCache()
        {
            IoHelpers.DeleteDirectory(this.iconsCacheDirectory);
        }

        public void CacheApplicationIcons()
        {
            var applicationPaths = new List<String>();
            var text = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // Only the user's application data folder is searched here, not the other folders that
            // GetInstalledApplications searches.
            if (!this.TryGetInstalledApplicationsPath(text, 0, applicationPaths))
            {
                Tracer.Warning("TryGetInstalledApplicationsPath( " + text + " ) failed for some reason!");
                return;
            }

            foreach (var applicationPath in applicationPaths)
            {
                // Each icon is cached in turn; a failure is logged inside and does not stop the
                // loop.
                var bundle = new NSBundle(applicationPath);
                this.TryCacheApplicationIcon(bundle, out _);
            }
        }

        private String GetIconFilePath(NSBundle bundle)
        {
            // Creates the cache folder as needed, so later file checks and copies never fail
            // because the folder is missing.
            IoHelpers.EnsureDirectoryExists(this.iconsCacheDirectory);
            // The cache file is named after the bundle id, so two bundles with the same id share
            // one cached icon.
            return Path.Combine(this.iconsCacheDirectory, bundle.BundleIdentifier + ".png");
        }

        private Boolean LoadIconAtSpecifiedSize(String path, out Byte[] iconBytes)
        {
            if (!BitmapImage.TryCreateFromFile(path, out var bitmapImage))
            {
                iconBytes = null;
                return false;
            }

            var imageInfo = bitmapImage.GetImageInfo();
            // Scales the longer side down (or up) to 78 pixels while keeping the aspect ratio.
            var num = 78f / imageInfo.Width;
            var num2 = 78f / imageInfo.Height;
            var num3 = Math.Min(num, num2);
            var num4 = (Int32)(imageInfo.Width * num3);

            if (!bitmapImage.Resize(num4, num4))
            {
                iconBytes = null;
                return false;
            }

            iconBytes = bitmapImage.ToArray();
            return true;
        }

        public Boolean TryGetApplicationIcon(NSBundle bundle, out Byte[] iconBytes)
        {
            var iconFilePath = this.GetIconFilePath(bundle);

            // The cache file check and the fill run under one lock, so two callers cannot both
            // start writing the same icon file.
            lock (this.iconCacheLock)
            {
                if (File.Exists(iconFilePath))
                {
                    return this.LoadIconAtSpecifiedSize(iconFilePath, out iconBytes);
                }

                return this.TryCacheApplicationIcon(bundle, out iconBytes);
            }
        }

        public Boolean TryCacheApplicationIcon(NSBundle bundle, out Byte[] iconBytes)
        {
            iconBytes = null;
            var iconFilePath = this.GetIconFilePath(bundle);
            // This check runs without the lock, so CacheApplicationIcons and TryGetApplicationIcon
            // may both reach the iconutil step for the same bundle; only the copy into the cache
            // is locked.
            if (File.Exists(iconFilePath))
            {
                return this.LoadIconAtSpecifiedSize(iconFilePath, out iconBytes);
            }

            var bundlePath = bundle.BundlePath;

            // Bundles whose path contains this name are never cached here.
            if (bundlePath.ContainsNoCase("photoshop 2023"))
            {
                return false;
            }

            var infoDictionary = bundle.InfoDictionary;
            if (infoDictionary == null)
            {
                Tracer.Warning($"{nameof(TryCacheApplicationIcon)} infoDictionary was null for bundle with id: '{bundle.BundleIdentifier}'");
                return false;
            }

            if (!infoDictionary.TryGetValue(this.bundleIconFileKey, out var nsObj))
            {
                Tracer.Warning($"App bundle info dictionary didn't contain '{this.bundleIconFileKey}'");

                return false;
            }

            // Let's get all icon resource paths
            var appResourcePath = Path.Combine(bundlePath, "Contents", "Resources");
            // CFBundleIconFile may be given with or without an extension, so ".icns" is added when
            // it is missing.
            var pathOfIcnsResult = Path.Combine(appResourcePath, nsObj.ToString());
            if (!pathOfIcnsResult.EndsWith(".icns"))
            {
                pathOfIcnsResult += ".icns";
            }

            try
            {
                // The temporary folder and the iconset inside it are deleted when this block ends,
                // whatever way it is left.
                using (var iconTempDir = new TemporaryDirectory())
                {
                    var pathOfIconSetTempPath = Path.Combine(iconTempDir.DirectoryPath, $"{bundle.BundleIdentifier}.iconset");

                    // Both paths are single-quoted for bash, because bundle ids and app names may
                    // contain spaces or quotes.
                    this.ShellExecute($"iconutil -c iconset -o {QuoteForShell(pathOfIconSetTempPath)} {QuoteForShell(pathOfIcnsResult)}", out _, out var icRun2Error);

                    // iconutil output on stderr is only logged; the method goes on and depends on
                    // whatever files ended up in the iconset folder.
                    if (!String.IsNullOrEmpty(icRun2Error))
                    {
                        Tracer.Warning($"Resize: \"{bundle.BundleIdentifier}\" -> {pathOfIcnsResult} -> original error:({icRun2Error})");
                    }

                    // Let's take a look at the filenames. The filenames with the highest potential resolution will be used.
                    var maxResolution = 0;
                    String pathOfIconWithHighestRes = null;
                    foreach (var filePath in Directory.EnumerateFiles(pathOfIconSetTempPath))
                    {
                        var iconSizeIndicator = "icon_";
                        var lastIndexOfIconSizeIndicator = filePath.LastIndexOf(iconSizeIndicator);
                        if (lastIndexOfIconSizeIndicator == -1)
                        {
                            Tracer.Warning($"{filePath} doesn't contain '{iconSizeIndicator}'");
                            continue;
                        }

                        var sizeStringFromIndicator = filePath.Substring(lastIndexOfIconSizeIndicator + iconSizeIndicator.Length);
                        var xSizeIndex = sizeStringFromIndicator.IndexOf('x');
                        if (xSizeIndex == -1)
                        {
                            Tracer.Warning($"Icon size string ('{sizeStringFromIndicator}') didn't contain an 'x'");
                            continue;
                        }

                        var sizeWithoutDivider = sizeStringFromIndicator.Substring(0, xSizeIndex);
                        if (!Int32.TryParse(sizeWithoutDivider, out var parsedSize))
                        {
                            Tracer.Warning($"Icon size, without 'x' delimiter: '{sizeWithoutDivider}' couldn't be parsed to Int32");
                            continue;
                        }

                        if (parsedSize > maxResolution)
                        {
                            maxResolution = parsedSize;
                            pathOfIconWithHighestRes = filePath;
                        }
                    }

                    // Also reached when the iconset holds no files with a size that can be parsed.
                    if (pathOfIconWithHighestRes == null)
                    {
                        Tracer.Warning($"Couldn't find highest icon resolution for bundle: {bundle.BundleIdentifier}");
                        return false;
                    }

                    lock (this.iconCacheLock)
                    {
                        // The largest image is kept unscaled in the cache; each load later scales
                        // it down to 78 pixels.
                        IoHelpers.CopyFile(pathOfIconWithHighestRes, iconFilePath);
                        this.LoadIconAtSpecifiedSize(iconFilePath, out iconBytes);
                    }

                    // Returns true even if loading the copied file fails, in which case iconBytes
                    // stays null.
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning($"Some stage of iconutil: \"{bundle.BundleIdentifier}\" -> {ex.Message}");
                return false;
            }
        }

        public NativeApplication[] GetRunningApplications()
        {
            var runningApps = NSWorkspace.SharedWorkspace.RunningApplications;

            var apps = new List<NativeApplication>();

            for (var i = 0; i < runningApps.Length; i++)
            {
                var runningApp = runningApps[i];
                try
                {
                    // Only regular (Dock-visible) apps are listed; agents and background processes
                    // are left out.
                    if (runningApp.ActivationPolicy != NSApplicationActivationPolicy.Regular)
                    {
                        continue;
                    }

                    // Icons are left empty here; callers must load them separately.
                    apps.Add(new NativeApplication(runningApp.LocalizedName, null, runningApp.BundleIdentifier, Array.Empty<Byte>(), runningApp.BundleUrl?.Path, null, null));
                }
                catch (Exception ex)
                {
                    Tracer.Warning("GetRunningApplications() skipping running application because Exception:", ex);
                }
                finally
                {
                    // Each running-app wrapper is disposed in finally, including skipped and
                    // failing entries, so only plain values copied out of it may be kept.
                    runningApp.Dispose();
                }
            }

            return apps.ToArray();
        }

        public NativeApplication GetNativeApplication(String applicationPath)
        {
            return this.GetApplication(applicationPath);
        }

        public Version GetOperatingSystemVersion()
        {
            var operatingSystemVersion = NSProcessInfo.ProcessInfo.OperatingSystemVersion;
            return new Version((Int32)operatingSystemVersion.Major, (Int32)operatingSystemVersion.Minor, (Int32)operatingSystemVersion.PatchVersion);
        }

        public void ClipboardSetText(String text)
        {
            this.RunOnMainThread(() =>
            {
                var generalPasteboard = NSPasteboard.GeneralPasteboard;
                var array = new String[1] { NSPasteboardType.String };
                generalPasteboard.DeclareTypes(array, null);
                NSPasteboard.GeneralPasteboard.SetStringForType(text, NSPasteboardType.String);
            });
        }

        public String ClipboardGetText()
        {
            String pText = null;
            this.RunOnMainThread(() => pText = NSPasteboard.GeneralPasteboard.GetStringForType(NSPasteboardType.String));

            return pText;
        }

        private NSRunningApplication GetFinderApplication()
        {
            return NSRunningApplication.GetRunningApplications("com.apple.finder").FirstOrDefault();
        }

        public void ClipboardClear()
        {
            this.RunOnMainThread(() =>
            {
                NSPasteboard.GeneralPasteboard.ClearContents();
            });
        }

        public SoundDeviceInfo[] GetSoundOutputDevices()
        {
            return new[] { new SoundDeviceInfo("0", "Default") };
        }

        // Unique host ID, hashed with SHA256 to hide hardware specific data
        public String GetHostId()
        {
            return GetHostIdStatic();
        }

        public static String GetHostIdStatic()
        {
            try
            {
                // The registry root entry holds the platform serial number; 0 means it was not
                // found.
                var platformExpert = IORegistryEntryFromPath(0, "IOService:/");
                if (platformExpert == 0)
                {
                    Tracer.Warning("Failed to get HostId, IOService returned 0!");
                    return null;
                }
                var serialNumberAsCFString = IORegistryEntryCreateCFProperty(platformExpert, ((NSString)"IOPlatformSerialNumber").Handle, IntPtr.Zero, 0);
                if (serialNumberAsCFString == IntPtr.Zero)
                {
                    Tracer.Warning("Failed to get HostId from SerialNumber/IOPlatformSerialNumber, IORegistryEntryCreateCFProperty returned IntPtr.Zero!");
                    return null;
                }
                var hardwareUuid = NSString.FromHandle(serialNumberAsCFString).ToString();
                String retHash = null;
                using (var hasher = SHA256.Create())
                {
                    // Only a lowercase hex SHA-256 of the serial is returned, 64 characters long,
                    // never the serial itself.
                    retHash = BitConverter.ToString(hasher.ComputeHash(Encoding.ASCII.GetBytes(hardwareUuid))).Replace("-", "").ToLower();
                }
                return retHash;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "GetHostId() exception:");
                return null;
            }
        }

        public void FreeUnusedProcessMemory()
        {
            try
            {
                var process = Process.GetCurrentProcess();
                Tracer.Trace($"Looupedeck.Helpers.FreeUnusedProcessMemory: before({process.WorkingSet64 / 1024 / 1024:,0} mb)");

                var timer = Environment.TickCount64;
                // A forced full collection followed by waiting on finalizers; the time taken is
                // logged with the memory before and after.
                GC.Collect(2, GCCollectionMode.Forced);
                GC.WaitForPendingFinalizers();
                timer = Environment.TickCount64 - timer;
                process.Refresh();

                Tracer.Trace($"Looupedeck.Helpers.FreeUnusedProcessMemory: after({process.WorkingSet64 / 1024 / 1024:,0} mb) Wait:{timer:N0}ms");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Zalbevan.Helpers.FreeUnusedProcessMemory: ");
            }
        }
        ~NativeMethodsMac()
        {
            // Finalizers run on the finalizer thread, so disposing events queued through
            // AddKeyboardShortcut here happens in no set order with other objects.
            foreach (var s in this.keyEvents)
            {
                s.Dispose();
            }
            this.temporaryDirectory.Dispose();
            this.keyEventQueue?.Stop();
            this.keyEventQueue?.Dispose();
        }

        public Dictionary<string, object> ReadPlistFile(string path)
        {
            XElement root = null;
            var result = new Dictionary<string, object>();

            if (File.Exists(path))
            {
                var document = XDocument.Load(path);
                root = document.Element("plist");
            }

            // A missing file, a missing plist root or no top-level dict all give an empty
            // dictionary.
            if (root?.Element("dict") is XElement dictionaryElement)
            {
                result = ParsePlistElement(dictionaryElement.Elements());
            }

            return result;
        }

        private static Dictionary<string, object> ParsePlistElement(IEnumerable<XElement> elements)
        {
            var value = new Dictionary<string, object>();

            // Elements up to this point are "keys" followed by "values"
            for (var i = 0; i < elements.Count(); i += 2)
            {
                var key = elements.ElementAt(i);
                var val = elements.ElementAt(i + 1);

                value[key.Value] = ParsePlistValue(val);
            }

            return value;
        }

        private static object ParsePlistValue(XElement val)
        {
            var name = val.Name.ToString();

            // Element names are switched on their length first, then on the exact name; "data" and
            // "date" elements fall through and throw.
            switch (name?.Length ?? -1)
            {
                case 4:
                    var four = name[0];

                    switch (four)
                    {
                        case 'd' when name == "dict": return ParsePlistElement(val.Elements());
                        // Numbers are parsed with the invariant culture so a '.' decimal point
                        // works under every system locale.
                        case 'r' when name == "real": return float.Parse(val.Value, CultureInfo.InvariantCulture);
                        case 't' when name == "true": return true;
                    }
                    break;
                case 5:
                    var five = name[0];

                    switch (five)
                    {
                        case 'f' when name == "false": return false;
                        // Array items are parsed one by one, so an array may hold any mix of
                        // supported types, nested ones included.
                        case 'a' when name == "array": return val.Elements().Select(ParsePlistValue).ToList();
                    }
                    break;
                case 6:
                    if (name == "string")
                    {
                        return val.Value;
                    }
                    break;
                case 7:
                    if (name == "integer")
                    {
                        return int.Parse(val.Value, CultureInfo.InvariantCulture);
                    }
                    break;
            }

            throw new ArgumentException("Invalid type/element in plist");
        }
        /// <summary>
        /// Values are the system media key types, packed into data1 by MultimediaKeyPress.
        /// </summary>
        public enum NX_KEYTYPE
        {
            SOUND_UP = 0,
            SOUND_DOWN = 1,
            BRIGHTNESS_UP = 2,
            BRIGHTNESS_DOWN = 3,
            MUTE = 7,
            PLAY = 16,
            NEXT = 17,
            PREVIOUS = 18,
            ILLUMINATION_UP = 21,
            ILLUMINATION_DOWN = 22
        }
    }
}
