/*
 * Keeps two lists that persist across sessions, unsafe plugins the user approved (name plus
 * package hash) and plugins with an install pending, and records a key or character for a
 * keyboard-key action editor control. The approval state is written to and read from a
 * user-settings file through ProtectedDataHelper with the same entropy value both ways.
 * ActionEditorEventRelay gives each session the native API and service, and turns its callbacks
 * into the manager's event-raising methods. A session's Start and Stop attach and detach the
 * recording handlers. SetPropertyValue applies edits from the editor, and every result goes back
 * through the host's ControlValueChanged or ControlPropertyValueChanged.
 */
namespace EvteFen;

using System;
using System.Diagnostics;
using EvteFen = global::Zalbevan.EvteFen;

public partial class PluginManager
{
    #region Nested Types

    private partial class PluginApprovalState
    {
        #region Interface

        /// <summary>
        /// Returns true without writing when this name and hash pair is already approved. Otherwise
        /// it appends a record stamped with the local time and returns whether the file write
        /// succeeded.
        /// </summary>
        public Boolean AllowUnsafePlugin(String pluginName, String hash)
        {
            if (this.IsUnsafePluginAllowed(pluginName, hash))
            {
                // Only a 16-character prefix of the hash goes into the trace.
                Tracer.Trace($"Unsafe plugin '{pluginName}' with hash {hash.SubstringSafe(0, 16)}... was already allowed");
                return true;
            }

            var record = new ApprovedPlugin(pluginName, hash);
            Tracer.Trace($"Unsafe plugin '{pluginName}' with hash {hash.SubstringSafe(0, 16)}... is now allowed");
            this.AllowedUnsafePlugins.Add(record);

            return this.Save();
        }

        public Boolean DisallowUnsafePlugin(String pluginName)
        {
            // Matches by name alone and ignores case, so every approved hash for that plugin is
            // removed in one call. A count of zero skips the file write.
            var count = this.AllowedUnsafePlugins.RemoveAll(r => r.PluginName.EqualsNoCase(pluginName));
            if (count != 0)
            {
                Tracer.Trace($"Unsafe plugin '{pluginName}' is now disallowed.");
                return this.Save();
            }

            Tracer.Trace($"Unsafe plugin '{pluginName}' was already disallowed");
            return true;
        }

        public Boolean IsInstallPending(String pluginName) => this.InstallPendingPlugins.ContainsNoCase(pluginName);

        /// <summary>
        /// A state that already matches returns true without writing the file. If the write fails,
        /// the in-memory change is reversed, so memory agrees with what was last saved.
        /// </summary>
        public Boolean SetInstallPending(String pluginName, Boolean state)
        {
            if (state == this.IsInstallPending(pluginName))
            {
                return true;
            }

            this.UpdateInstallPending(pluginName, state);
            if (!this.Save())
            {
                Tracer.Error($"Failed to set InstallPending for {pluginName} to {state}");
                //undo that change if we failed to save it successfully.
                this.UpdateInstallPending(pluginName, (state == false));

                return false;
            }

            Tracer.Trace($"InstallPending for plugin '{pluginName}' is now set to '{state}'.");

            return true;
        }

        /// <summary>
        /// Only called by SetInstallPending after it has checked the current state, so Add never
        /// repeats a name and RemoveNoCase always has an entry to drop.
        /// </summary>
        private void UpdateInstallPending(String pluginName, Boolean state)
        {

            if (state)
            {
                this.InstallPendingPlugins.Add(pluginName);
            }
            else
            {
                this.InstallPendingPlugins.RemoveNoCase(pluginName);
            }
        }

        private Boolean FindPluginPredicate(ApprovedPlugin ap, String pluginName, String hash) =>
            ap.PluginName.EqualsNoCase(pluginName) && ap.PluginPackageHash.EqualsNoCase(hash);

        /// <summary>
        /// Writes the whole object. Load must pass the same Entropy value to read the file back.
        /// </summary>
        private Boolean Save()
            => ProtectedDataHelper.WriteToFile(this, GetFilePath(), Entropy);

        private static String GetFilePath()
            => ServiceHelpers.GetUserSettingsFilePath("AllowedUnsafePlugins.jsn");

        /// <summary>
        /// Falls back to an empty state when the read returns null, so callers always get an
        /// instance with lists they can use. isExist is used only for tracing.
        /// </summary>
        public static PluginApprovalState Load()
        {
            var filePath = GetFilePath();
            var isExist = IoHelpers.FileExists(filePath);

            var data = ProtectedDataHelper.ReadFromFile<PluginApprovalState>(filePath, Entropy) ?? new PluginApprovalState();

            Tracer.Trace($"Plugin file found {isExist}");
            Tracer.Trace($"DeveloperMode is {data.IsDeveloperMode}");
            Tracer.Trace($"UnsafePluginsWereAutoApproved is {data.UnsafePluginsWereAutoApproved}");

            Tracer.Trace($"Loaded {data.AllowedUnsafePlugins.Count} unsafe plugins, list is {String.Join(",", data.AllowedUnsafePlugins)}");

            return data;
        }
        #endregion

        #region Data and Properties

        /// <summary>
        /// The parameterless constructor leaves every property at its default. The two-argument one
        /// also stamps AddedTimestamp with the local time.
        /// </summary>
        public class ApprovedPlugin
        {
            public String PluginName { get; set; }

            public String PluginPackageHash { get; set; }

            public DateTime AddedTimestamp { get; set; }


            public ApprovedPlugin() { }
            public ApprovedPlugin(String pluginName, String hash)
            {
                this.PluginName = pluginName;
                this.PluginPackageHash = hash;
                this.AddedTimestamp = System.DateTime.Now;
            }
        }
        #endregion
    }

    /// <summary>
    /// Passes the manager itself as the sender, so event subscribers see the manager rather than
    /// the relay.
    /// </summary>
    private class ActionEditorEventRelay : IPluginHost
    {
        private readonly PluginManager manager;

        public ActionEditorEventRelay(PluginManager manager) => this.manager = manager;

        public INativeApi GetNativeApi() => this.manager.nativeApi;

        public EvteFen GetEvteFen() => this.manager.evteFen;

        public void ControlValueChanged(string pluginName, string actionEditorName, string controlName, string value) =>
            this.manager.OnActionEditorControlValueChanged(this.manager,
                new PluginActionEditorControlValueChangedEventArgs(pluginName, actionEditorName, controlName, value));

        public void ControlPropertyValueChanged(string pluginName, string actionEditorName, string controlName, string propertyValue) =>
            this.manager.OnActionEditorControlPropertyValueChanged(this.manager,
                new PluginActionEditorControlPropertyValueChangedEventArgs(pluginName, actionEditorName, controlName, propertyValue));
    }
    
    private partial class ActionEditorSession
    {
        private readonly PluginManager.IPluginHost host;
        private readonly string actionId;
        private readonly INativeKeyboard keyboard;
        private readonly EvteFen service;
        private readonly INativeMethods nativeMethods;
        private readonly ActionEditorKeyboardKey control;

        /// <summary>
        /// True from a successful native start until a value is recorded, the recording is
        /// canceled, or StopRecording runs.
        /// </summary>
        private Boolean isRecording;
        /// <summary>
        /// The parameter parsed when the trigger turned on. StopRecording sends it back to restore
        /// the value that was cleared when recording began.
        /// </summary>
        private ActionEditorKeyboardKeyParameter currentParameter;
        /// <summary>
        /// The last shortcut reported while recording. It is reset when the trigger turns on, so a
        /// default modifier means no shortcut with a modifier was captured.
        /// </summary>
        private KeyboardKey currentKey;

        public ActionEditorSession(string pluginName, ActionEditorKeyboardKey keyboardKeyControl, IPluginHost apiProxy)
        {
            // The plugin name is stored as actionId and passed as the pluginName argument of every
            // host callback.
            this.actionId = pluginName;
            this.control = keyboardKeyControl;
            this.service = apiProxy.GetEvteFen();
            this.keyboard = apiProxy.GetNativeApi().GetNativeKeyboard();
            this.nativeMethods = apiProxy.GetNativeApi().GetNativeMethods();
            this.host = apiProxy;
        }

        /// <summary>
        /// Which handler set to attach depends on the control's behavior. Stop reads the behavior
        /// again, so it must not change between Start and Stop or the wrong handlers would be
        /// detached.
        /// </summary>
        public void Start()
        {
            //We want to stop recording if the user changes the focus of the Service Configuration window.
            this.service.ConfigurationWindow.Deactivated += this.OnConfigurationWindowDeactivated;
            if (this.IsKeyboardChar())
            {
                this.keyboard.UnicodeCharacterRecorded += this.OnUnicodeCharacterRecorded;
                this.keyboard.UnicodeCharacterRecordingCanceled += this.OnUnicodeCharacterRecordingCanceled;
            }
            else
            {
                this.keyboard.KeyboardShortcutRecorded += this.OnKeyboardShortcutRecorded;
                this.keyboard.KeyboardShortcutModified += this.OnKeyboardShortcutModified;
                this.keyboard.KeyboardShortcutCanceled += this.OnKeyboardShortcutCanceled;
            }
        }

        public void Stop()
        {
            this.service.ConfigurationWindow.Deactivated -= this.OnConfigurationWindowDeactivated;
            if (this.IsKeyboardChar())
            {
                this.keyboard.UnicodeCharacterRecorded -= this.OnUnicodeCharacterRecorded;
                this.keyboard.UnicodeCharacterRecordingCanceled -= this.OnUnicodeCharacterRecordingCanceled;
            }
            else
            {
                this.keyboard.KeyboardShortcutRecorded -= this.OnKeyboardShortcutRecorded;
                this.keyboard.KeyboardShortcutModified -= this.OnKeyboardShortcutModified;
                this.keyboard.KeyboardShortcutCanceled -= this.OnKeyboardShortcutCanceled;
            }
        }

        /// <summary>
        /// name is parsed into a parameter using the control's behavior. A bad value or a name that
        /// won't parse returns false. A branch sends a value only when its setter reports a change.
        /// An unknown property is traced but still returns true.
        /// </summary>
        public Boolean SetPropertyValue(String name, String propertyName, String propertyValue)
        {
            // Reads the active layout on each call, so keys and modifiers are resolved against the
            // layout in effect at that moment.
            UInt32 GetKeyboardLayout() => (UInt32)this.keyboard.GetActiveKeyboardLayout();

            if (propertyName.EqualsNoCase(PN_TRIGGER))
            {
                if (!this.TryGetBooleanPropertyValue(propertyValue, out var boolValue))
                {
                    return false;
                }

                if (ActionEditorKeyboardKeyParameter.TryParse(name, this.control.Behavior, out var parameter))
                {
                    if (boolValue)
                    {
                        this.currentParameter = parameter;
                        // Clears the key so the modifier check in StopRecording passes until a
                        // shortcut is actually reported.
                        this.currentKey = new KeyboardKey(default, default);
                        this.StartRecording();
                    }
                    else
                    {
                        this.StopRecording();
                    }
                }
                else
                {
                    return false;
                }
            }
            else if (propertyName.EqualsNoCase(PN_CHAR))
            {
                // Exactly one UTF-16 unit is accepted. "ab", "" and a surrogate pair (length 2)
                // are all rejected.
                if (propertyValue.Length != 1)
                {
                    Tracer.Warning($"Invalid char value '{propertyValue}'.");
                    return false;
                }

                // EnsureKeyboardChar must succeed before the name is parsed.
                if (!this.EnsureKeyboardChar()
                    || !ActionEditorKeyboardKeyParameter.TryParse(name, this.control.Behavior, out var parameter))
                {
                    return false;
                }

                if (parameter.SetKeyboardChar(propertyValue[0]))
                {
                    this.SendValueChanged(parameter);
                }
            }
            else if (propertyName.EqualsNoCase(PN_KEYBOARD_KEY))
            {
                if (!KeyboardExtensions.TryParseVirtualKeyCode(propertyValue, out var virtualKeyCode))
                {
                    Tracer.Warning($"Invalid VirtualKeyCode '{propertyValue}'.");
                    return false;
                }

                // The code is applied with the current layout, and a value is sent only if the
                // parameter changed.
                if (!this.EnsureKeyboardKey() || !ActionEditorKeyboardKeyParameter.TryParse(name, this.control.Behavior, out var parameter))
                {
                    return false;
                }

                if (parameter.SetVirtualKeyCode(virtualKeyCode, GetKeyboardLayout()))
                {
                    this.SendValueChanged(parameter);
                }
            }
            else if (KeyboardExtensions.TryParseModifierKey(propertyName, out var modifierKey))
            {
                if (!this.EnsureKeyboardKey()
                    || !this.TryGetBooleanPropertyValue(propertyValue, out var boolValue)
                    || !ActionEditorKeyboardKeyParameter.TryParse(name, this.control.Behavior, out var parameter))
                {
                    return false;
                }

                if (parameter.SetModifierKey(modifierKey, boolValue, GetKeyboardLayout()))
                {
                    this.SendValueChanged(parameter);
                }
            }
            else if (propertyName.EqualsNoCase(PN_PASTE))
            {
                if (!this.EnsureKeyboardChar()
                    || !ActionEditorKeyboardKeyParameter.TryParse(name, this.control.Behavior, out var parameter))
                {
                    return false;
                }

                // Nothing is sent when the clipboard holds no usable character or the character
                // leaves the parameter unchanged.
                if (this.TryGetClipboardCharacter(out var c)
                    && parameter.SetKeyboardChar(c))
                {
                    this.SendValueChanged(parameter);
                }
            }
            else
            {
                Tracer.Warning($"Invalid control property {propertyName}.");
            }

            return true;
        }

        /// <summary>
        /// Only after the native start succeeds does it clear the editor's value by sending nulls
        /// and report that recording is on.
        /// </summary>
        private void StartRecording()
        {
            this.isRecording = this.IsKeyboardChar() ? this.keyboard.StartUnicodeCharacterRecording() : this.keyboard.StartKeyboardShortcutRecording();
            if (this.isRecording)
            {
                this.SendValueChanged(null, null);
                this.SendRecordingStatus();
            }
        }

        /// <summary>
        /// The native stop is called even when no recording is active. If one was active,
        /// currentParameter is resent in char mode, or in shortcut mode when no modifier was
        /// captured. Example: trigger on, then the window loses focus before any key press;
        /// currentKey still has the default modifier, so the original value is restored.
        /// </summary>
        private void StopRecording()
        {
            if (this.IsKeyboardChar())
            {
                this.keyboard.StopUnicodeCharacterRecording();
            }
            else
            {
                this.keyboard.StopKeyboardShortcutRecording();
            }

            if (this.isRecording)
            {
                if (this.IsKeyboardChar() || (this.currentKey.ModifierKey == default))
                {
                    this.SendValueChanged(this.currentParameter);
                }
            }

            this.isRecording = false;
        }

        /// <summary>
        /// Losing focus in the configuration window ends recording, so keys typed elsewhere aren't
        /// captured.
        /// </summary>
        private void OnConfigurationWindowDeactivated(Object sender, EventArgs e) => this.StopRecording();

        /// <summary>
        /// Sends "true" or "false" in lower case, the same strings TryGetBooleanPropertyValue
        /// accepts.
        /// </summary>
        private void SendRecordingStatus() =>
            this.host.ControlPropertyValueChanged(this.actionId, this.control.Name, PN_RECORDING, this.isRecording.ToString().ToLower());

        /// <summary>
        /// A finished shortcut is sent, then recording is marked off and reported.
        /// </summary>
        private void OnKeyboardShortcutRecorded(Object sender, NativeKeyboardShortcutEventArgs e)
        {
            this.SendValueChanged(e);
            this.isRecording = false;
            this.SendRecordingStatus();
        }

        /// <summary>
        /// Sends intermediate shortcuts while recording stays on. Each one also updates currentKey.
        /// </summary>
        private void OnKeyboardShortcutModified(Object sender, NativeKeyboardShortcutEventArgs e) => this.SendValueChanged(e);

        private void OnKeyboardShortcutCanceled(Object sender, EventArgs e)
        {
            this.isRecording = false;
            this.SendRecordingStatus();
        }

        /// <summary>
        /// Stores the key for the modifier check in StopRecording. The display name falls back to
        /// KeyboardKey.GetDisplayName when the event gives none.
        /// </summary>
        private void SendValueChanged(NativeKeyboardShortcutEventArgs e)
        {
            this.currentKey = e.KeyboardKey;

            var actionEditorKeyboardKeyParameter = new ActionEditorKeyboardKeyParameter(e.KeyboardKey, e.KeyboardLayoutId,
                e.DisplayName ?? e.KeyboardKey.GetDisplayName(), e.NativeData);

            this.SendValueChanged(actionEditorKeyboardKeyParameter);
        }

        /// <summary>
        /// ESC stops recording. CTRL_V is replaced by a character from the clipboard and is ignored
        /// if there is none. Any other control character is ignored and recording goes on. For
        /// example, 'a' is sent and ends recording, while '\t' is skipped.
        /// </summary>
        private void OnUnicodeCharacterRecorded(Object sender, NativeKeyboardUnicodeCharacterEventArgs e)
        {
            const Char ESC = '\u001b';
            var c = e.UnicodeChar;
            var pasteChar = '\0';

            switch (c)
            {
                case ESC:
                    this.StopRecording();
                    return;

                case CTRL_V:
                    if (!this.TryGetClipboardCharacter(out pasteChar))
                    {
                        return;
                    }

                    c = pasteChar;
                    break;

                default:
                    if (Char.IsControl(c))
                    {
                        return;
                    }

                    break;
            }

            var parameter = new ActionEditorKeyboardKeyParameter(c);
            this.SendValueChanged(parameter);
            this.isRecording = false;
            this.SendRecordingStatus();
        }

        private void OnUnicodeCharacterRecordingCanceled(Object sender, EventArgs e)
        {
            this.isRecording = false;
            this.SendRecordingStatus();
        }

        /// <summary>
        /// Accepts only "true" or "false" in any case. Other values such as "1" or "yes" trace a
        /// warning and return false.
        /// </summary>
        private Boolean TryGetBooleanPropertyValue(String propertyValue, out Boolean boolValue)
        {
            if (propertyValue.EqualsNoCase("true"))
            {
                boolValue = true;
                return true;
            }

            if (propertyValue.EqualsNoCase("false"))
            {
                boolValue = false;
                return true;
            }

            Tracer.Warning($"Invalid boolean propertyValue '{propertyValue}'.");
            boolValue = false;
            return false;
        }

        /// <summary>
        /// Prefers the first character that is neither a control character nor whitespace, then the
        /// first that is not a control character. Examples: "\t x" gives 'x', "   " gives ' ', and
        /// "\r\n" returns false with DEFAULT_KEYBOARD_CHAR.
        /// </summary>
        private Boolean TryGetClipboardCharacter(out Char clipboardChar)
        {
            String clipboardText;

            clipboardChar = DEFAULT_KEYBOARD_CHAR;
            clipboardText = this.nativeMethods.ClipboardGetText();
            if (String.IsNullOrEmpty(clipboardText))
            {
                return false;
            }

            //We want the first non-whiteSpace non-control char if it exists.
            foreach (var clipChar in clipboardText)
            {
                if (Char.IsControl(clipChar))
                {
                    continue;
                }

                if (Char.IsWhiteSpace(clipChar))
                {
                    continue;
                }

                clipboardChar = clipChar;
                return true;
            }

            //we didn't find a non-whitespace, non-control char, settle for the first non-control char.
            foreach (var clipChar in clipboardText)
            {
                if (Char.IsControl(clipChar))
                {
                    continue;
                }

                clipboardChar = clipChar;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null parameter sends two nulls, which clears the value.
        /// </summary>
        private void SendValueChanged(ActionEditorKeyboardKeyParameter parameter) => this.SendValueChanged(parameter?.ToString(), parameter?.DisplayName);

        /// <summary>
        /// Empty strings become null, so receivers see only null for a missing value or display
        /// name.
        /// </summary>
        private void SendValueChanged(String valueString, String displayName) =>
            this.host.ControlValueChanged(this.actionId, this.control.Name,
                String.IsNullOrEmpty(valueString) ? null : valueString, String.IsNullOrEmpty(displayName) ? null : displayName);

        /// <summary>
        /// Reads the behavior from the control on every call rather than caching it.
        /// </summary>
        private Boolean IsKeyboardChar() => ActionEditorKeyboardKeyBehavior.KeyboardChar == this.control.Behavior;
    }

    #endregion
}
