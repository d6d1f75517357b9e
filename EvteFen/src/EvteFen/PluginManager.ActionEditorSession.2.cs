/*
 * Loads plugin pieces and runs keyboard-key editing for action editors. The loading helpers build
 * wheel tool templates from an assembly, load plugin files, read action icon templates and load
 * bitmaps, and each logs its own failures. ActionCache is an IPluginHost over the PluginManager:
 * it hands out the manager's native API and EvteFen objects and turns editor control notifications
 * into the manager's events. ActionEditorSession uses such a host to record a key or character
 * through the native keyboard, apply property writes to the current key parameter, and report the
 * new value and the recording status back through the host. Recording callbacks reach a session
 * only between its Start and Stop calls.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    using Zalbevan.Devices.Zalbevan2Devices;

    public partial class PluginManager
    {
        /// <summary>
        /// For each class the assembly reports under the WheelTool name, creates an instance and
        /// wraps it in a WheelToolTemplate that also gets the directory path, the native API and
        /// the owning plugin. It then stores the template in the caller's dictionary by template
        /// name. A failure for one type is logged and the loop goes on to the next type. The outer
        /// catch only handles a failure in enumerating the classes itself.
        /// </summary>
        private void GetAssemblyWheelToolTemplates(Assembly assembly, String directoryPath, Dictionary<String, WheelToolTemplate> templates, Plugin plugin)
        {
            try
            {
                foreach (var type in assembly.GetClasses("Zalbevan.Devices.Zalbevan2Devices.WheelTool"))
                {
                    try
                    {
                        Tracer.Verbose($"Loading from assembly {assembly.FullName} WheelTool {type.Name}.");
                        // The "as" cast gives null when the created object is not a WheelTool. Any
                        // exception from the creation or from the template constructor lands in
                        // the per-type catch below.
                        var template = new WheelToolTemplate(type.CreateInstance() as WheelTool, directoryPath, this.nativeApi, plugin);
                        // The indexer is used instead of Add, so a later type whose template has
                        // the same name replaces the earlier entry rather than throwing.
                        templates[template.Name] = template;
                    }
                    catch (Exception e)
                    {
                        Tracer.Error(e, $"Exception while loading WheelTool type {type.Name}.");
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Exception while loading wheel tool templates from assembly.");
            }
        }

        // Plugin methods

        internal Boolean TryGetPluginWrapper(String pluginName, out PluginWrapper plugin) => this.pluginWrappers.TryGetValue(pluginName, out plugin);

        /// <summary>
        /// Same lookup as the overload above, keyed by the plugin name that the action string
        /// carries.
        /// </summary>
        internal Boolean TryGetPluginWrapper(ActionString actionString, out PluginWrapper plugin) => this.pluginWrappers.TryGetValue(actionString.PluginName, out plugin);

        /// <summary>
        /// Three maps from a string key to a packed 32-bit color, one each for foreground, text and
        /// background. The property setters swap out the whole dictionary.
        /// </summary>
        private class ColorScheme
        {
            public Dictionary<String, UInt32> ForegroundColors
            {
                get => this.foregroundColors;
                set => this.foregroundColors = value;
            }

            public Dictionary<String, UInt32> TextColors
            {
                get => this.textColors;
                set => this.textColors = value;
            }

            public Dictionary<String, UInt32> BackgroundColors
            {
                get => this.backgroundColors;
                set => this.backgroundColors = value;
            }

            private Dictionary<String, UInt32> foregroundColors = new ();
            private Dictionary<String, UInt32> textColors = new ();
            private Dictionary<String, UInt32> backgroundColors = new ();

            public ColorScheme()
            {
            }

            /// <summary>
            /// Fills the maps created by the field initializers with the given entries, rather than
            /// keeping references to the argument dictionaries.
            /// </summary>
            public ColorScheme(IReadOnlyDictionary<String, UInt32> foregroundColors,
                               IReadOnlyDictionary<String, UInt32> textColors,
                               IReadOnlyDictionary<String, UInt32> backgroundColors)
            {
                this.ForegroundColors.AddRange(foregroundColors);
                this.TextColors.AddRange(textColors);
                this.BackgroundColors.AddRange(backgroundColors);
            }
        }

        /// <summary>
        /// Builds the full action name by passing the list's text, the plugin action's name and the
        /// parameter to ActionString.ToString, then appends that name to the list's names.
        /// </summary>
        private static void AppendActionName(String parameter, ref ActionNameList actionNames, ref ActionEntry actionEntry)
        {
            var name = ActionString.ToString(actionNames.text, actionEntry.pluginAction.Name, parameter);
            actionNames.names.Add(name);
        }

        /// <summary>
        /// Looks for "&lt;template&gt;.cfg" in the plugin package's action icon templates
        /// directory. Returns true only when that file exists and parses, after the icon has taken
        /// the plugin's bitmap colors. A missing file, a failed parse or an exception (which is
        /// logged) gives false.
        /// </summary>
        private Boolean LoadActionIcon(String iconTemplate, out ActionIcon actionIcon, ref IconTemplateSearch info)
        {
            actionIcon = null;
            try
            {
                // Invalid file-name characters in the template name are replaced first, so the
                // name can be used as one file name inside the templates directory.
                iconTemplate = IoHelpers.ReplaceInvalidFileNameChars(iconTemplate);
                var iconFile = Path.Combine(info.plugin.PluginPackage.ActionIconTemplatesDirectoryPath, $"{iconTemplate}.cfg");
                if (IoHelpers.FileExists(iconFile))
                {
                    if (ActionIcon.TryReadFromFile(iconFile, out actionIcon))
                    {
                        var colors = this.GetAllPluginBitmapColors(info.actionString.PluginName);
                        // Item3 is used for the background, Item1 for the image color, and Item2 for
                        // the text color.
                        actionIcon.BackgroundColor = colors.Item3;
                        actionIcon.SetImageColor(colors.Item1);
                        actionIcon.SetTextColor(colors.Item2);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Exception while loading action icon for template file '{iconTemplate}'.");
            }
            return false;
        }

        /// <summary>
        /// Joins info.pluginName with the file name and tries to load a plugin from that path. On
        /// success it advances info.pluginIndex by one, raises the loaded notification
        /// asynchronously and returns true. Both a false return from TryLoadPlugin and an exception
        /// fall through to the shared error report, which logs the error, sends it to Sentry tagged
        /// with the file name, and returns false.
        /// </summary>
        private Boolean LoadPluginFile(String fileName, ref PluginNameLookupState info)
        {
            Exception exception = null;
            try
            {
                var filePath = Path.Combine(info.pluginName, fileName);
                if (this.TryLoadPlugin(filePath, false, out var plugin))
                {
                    info.pluginIndex = info.pluginIndex + 1;
                    // The handler is copied to a local first, so an unsubscribe between the null
                    // check and the call cannot leave a null delegate to invoke.
                    var handler = this.pluginLoadedHandler;
                    if (handler != null)
                    {
                        Helpers.BeginInvoke(handler, this, new PluginLoadedEventArgs(plugin.Name));
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            // When TryLoadPlugin simply returned false, there is no exception, so one is created
            // here. That way the log and Sentry always receive an exception object.
            var error = exception ?? new InvalidOperationException($"Cannot load plugin from file '{fileName}'");
            Tracer.Error($"Unhandled exception while loading plugin from file '{fileName}'", error);
            SentryErrorMonitoring.CaptureException(error, LpsErrorLevel.Error, fileName);
            return false;
        }

        /// <summary>
        /// Returns null for a missing file. Errors from BitmapImage.FromFile are not caught here
        /// and reach the caller.
        /// </summary>
        internal static BitmapImage LoadBitmap(String fileName)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }
            return BitmapImage.FromFile(fileName);
        }

        /// <summary>
        /// Plugin host adapter over a PluginManager. Each call goes to the manager's native API or
        /// EvteFen instance, or to its editor event raisers with the manager as the sender.
        /// </summary>
        private class ActionCache : IPluginHost
        {
            private readonly PluginManager pluginManager;

            public ActionCache(PluginManager pluginManager)
                => this.pluginManager = pluginManager;

            public INativeApi GetNativeApi()
                => this.pluginManager.nativeApi;

            public EvteFen GetEvteFen()
                => this.pluginManager.evteFen;

            /// <summary>
            /// Packs the control's new value and display name into event args and raises the
            /// manager's value-changed event.
            /// </summary>
            public void ControlValueChanged(String pluginName, String actionEditorControlName, String value, String displayName)
            {
                this.pluginManager.OnActionEditorControlValueChanged(
                    this.pluginManager,
                    new PluginActionEditorControlValueChangedEventArgs(pluginName, actionEditorControlName, value, displayName));
            }

            /// <summary>
            /// Raises the manager's property-changed event for one key/value property of an editor
            /// control, such as the "status" property the session sends.
            /// </summary>
            public void ControlPropertyValueChanged(String pluginName, String actionEditorControlName, String key, String value)
            {
                this.pluginManager.OnActionEditorControlPropertyValueChanged(
                    this.pluginManager,
                    new PluginActionEditorControlPropertyValueChangedEventArgs(pluginName, actionEditorControlName, key, value));
            }
        }

        /// <summary>
        /// Editing state for one keyboard-key control of one plugin. editorKey.Behavior chooses
        /// between single-character mode (Unicode character recording) and key mode (shortcut
        /// recording), and that choice decides which native events are used and which properties
        /// are accepted.
        /// </summary>
        private class ActionEditorSession
        {
            private readonly IPluginHost host;
            private readonly String pluginName;
            private readonly ActionEditorKeyboardKey editorKey;
            private readonly EvteFen service;
            private readonly INativeKeyboard nativeKeyboard;
            private readonly INativeMethods nativeMethods;
            /// <summary>
            /// Set only when the native keyboard accepts a start request. A recorded or canceled
            /// event clears it, and StopRecording always clears it.
            /// </summary>
            private Boolean isRecording = false;
            /// <summary>
            /// The parameter parsed from the control value when recording started; StopRecording
            /// may send it again.
            /// </summary>
            private ActionEditorKeyboardKeyParameter pendingParameter;
            /// <summary>
            /// The last shortcut captured during this recording. StartRecording resets it, and
            /// StopRecording inspects it to tell whether anything arrived.
            /// </summary>
            private KeyboardKey keyboardKey;

            /// <summary>
            /// Fetches the EvteFen object, native keyboard and native methods from the host once
            /// and keeps them for the session's lifetime.
            /// </summary>
            public ActionEditorSession(String pluginName, ActionEditorKeyboardKey editorKey, IPluginHost host)
            {
                this.pluginName = pluginName;
                this.editorKey = editorKey;
                this.host = host;
                this.service = host.GetEvteFen();
                this.nativeKeyboard = host.GetNativeApi().GetNativeKeyboard();
                this.nativeMethods = host.GetNativeApi().GetNativeMethods();
            }

            /// <summary>
            /// Subscribing to the configuration window's Deactivated event makes a loss of focus
            /// end any recording in progress.
            /// </summary>
            public void Start()
            {
                this.service.ConfigurationWindow.Deactivated += this.OnConfigurationWindowDeactivated;
                if (this.IsKeyboardChar())
                {
                    this.nativeKeyboard.UnicodeCharacterRecorded += this.OnUnicodeCharacterRecorded;
                    this.nativeKeyboard.UnicodeCharacterRecordingCanceled += this.OnUnicodeCharacterRecordingCanceled;
                }
                else
                {
                    this.nativeKeyboard.KeyboardShortcutRecorded += this.OnKeyboardShortcutRecorded;
                    this.nativeKeyboard.KeyboardShortcutModified += this.OnKeyboardShortcutModified;
                    this.nativeKeyboard.KeyboardShortcutCanceled += this.OnKeyboardShortcutCanceled;
                }
            }

            /// <summary>
            /// Picks handlers with the same behavior check as Start, so with an unchanged behavior
            /// it detaches exactly the handlers Start attached.
            /// </summary>
            public void Stop()
            {
                this.service.ConfigurationWindow.Deactivated -= this.OnConfigurationWindowDeactivated;
                if (this.IsKeyboardChar())
                {
                    this.nativeKeyboard.UnicodeCharacterRecorded -= this.OnUnicodeCharacterRecorded;
                    this.nativeKeyboard.UnicodeCharacterRecordingCanceled -= this.OnUnicodeCharacterRecordingCanceled;
                }
                else
                {
                    this.nativeKeyboard.KeyboardShortcutRecorded -= this.OnKeyboardShortcutRecorded;
                    this.nativeKeyboard.KeyboardShortcutModified -= this.OnKeyboardShortcutModified;
                    this.nativeKeyboard.KeyboardShortcutCanceled -= this.OnKeyboardShortcutCanceled;
                }
            }

            /// <summary>
            /// value is the control's current serialized parameter, key is the property name and
            /// propertyValue is the new setting. Returns false when the setting or the current
            /// value does not parse, or when the property does not fit the mode. Unknown keys are
            /// only warned about and still return true. A change is sent only when the parameter's
            /// setter reports success.
            /// </summary>
            public Boolean SetPropertyValue(String value, String key, String propertyValue)
            {
                // "status" takes "true" to start recording or "false" to stop it, compared without
                // case, so "TRUE" also starts recording.
                if (key.EqualsNoCase("status"))
                {
                    if (this.TryGetBooleanPropertyValue(propertyValue, out var boolValue) &&
                        ActionEditorKeyboardKeyParameter.TryParse(value, this.editorKey.Behavior, out var keyboardKeyParameter))
                    {
                        if (boolValue)  // start recording
                        {
                            // Indicate we are starting a new recording so that we don't
                            // set the recorded value when stopping the recording if no
                            // value was captured (more specifically, when recording a
                            // key that is never released and we stop recording), but
                            // we still set the status in that case.
                            this.pendingParameter = keyboardKeyParameter;
                            // Clearing the captured key before starting lets StopRecording's
                            // ModifierKey check tell whether this recording captured a shortcut.
                            this.keyboardKey = new KeyboardKey(0, 0);
                            this.StartRecording();
                        }
                        else  // stop recording
                        {
                            this.StopRecording();
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (key.EqualsNoCase("char"))
                {
                    // Exactly one UTF-16 unit is accepted. An empty string, "ab" or a character
                    // that needs a surrogate pair is rejected with a warning.
                    if (propertyValue.Length == 1)
                    {
                        if (this.EnsureKeyboardChar() && ActionEditorKeyboardKeyParameter.TryParse(value, this.editorKey.Behavior, out var newKeyParameter))
                        {
                            if (newKeyParameter.SetKeyboardChar(propertyValue[0]))
                            {
                                this.SendValueChanged(newKeyParameter);
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Tracer.Warning($"Property 'char' value '{propertyValue}' is invalid.");
                        return false;
                    }
                }
                else if (key.EqualsNoCase("vk"))
                {
                    // The parsed virtual key code is applied together with the active keyboard
                    // layout ID.
                    if (KeyboardExtensions.TryParseVirtualKeyCode(propertyValue, out var vkCode))
                    {
                        if (this.EnsureKeyboardKey() && ActionEditorKeyboardKeyParameter.TryParse(value, this.editorKey.Behavior, out var newKeyParameter))
                        {
                            if (newKeyParameter.SetVirtualKeyCode(vkCode, this.GetKeyboardLayoutId()))
                            {
                                this.SendValueChanged(newKeyParameter);
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Tracer.Warning($"Property 'vk' value '{propertyValue}' is invalid.");
                        return false;
                    }
                }
                else if (KeyboardExtensions.TryParseModifierKey(key, out var modifierKey))
                {
                    if (this.EnsureKeyboardKey() && this.TryGetBooleanPropertyValue(propertyValue, out var isSet) &&
                        ActionEditorKeyboardKeyParameter.TryParse(value, this.editorKey.Behavior, out var newKeyParameter))
                    {
                        if (newKeyParameter.SetModifierKey(modifierKey, isSet, this.GetKeyboardLayoutId()))
                        {
                            this.SendValueChanged(newKeyParameter);
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (key.EqualsNoCase("clipboard"))
                {
                    if (this.EnsureKeyboardChar() && ActionEditorKeyboardKeyParameter.TryParse(value, this.editorKey.Behavior, out var newKeyParameter))
                    {
                        if (this.TryGetClipboardCharacter(out var clipboardChar) && newKeyParameter.SetKeyboardChar(clipboardChar))
                        {
                            this.SendValueChanged(newKeyParameter);
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    Tracer.Warning($"Property '{key}' is invalid.");
                }
                return true;
            }

            /// <summary>
            /// Starts native recording for the current mode. Only when the start succeeds does it
            /// clear the control's value (null value and display name) and report status "true". A
            /// refused start sends nothing and leaves isRecording false.
            /// </summary>
            private void StartRecording()
            {
                this.isRecording = this.IsKeyboardChar() ? this.nativeKeyboard.StartUnicodeCharacterRecording() : this.nativeKeyboard.StartKeyboardShortcutRecording();
                if (this.isRecording)
                {
                    this.SendValueChanged(null, null);
                    this.SendRecordingStatus();
                }
            }

            /// <summary>
            /// Always asks the native keyboard to stop. If a recording was still active, it sends
            /// the parameter saved at start, in character mode, or in key mode when a shortcut was
            /// captured. Example: in character mode, start clears the value and Enter then calls
            /// this method with isRecording still true, so the earlier value is sent back.
            /// </summary>
            private void StopRecording()
            {
                // Stop recording
                if (this.IsKeyboardChar())
                {
                    this.nativeKeyboard.StopUnicodeCharacterRecording();
                }
                else
                {
                    this.nativeKeyboard.StopKeyboardShortcutRecording();
                }

                if (this.isRecording)
                {
                    if (this.keyboardKey.ModifierKey != ModifierKey.None || this.IsKeyboardChar())  // never got a value in the recording if ModifierKey left at 0
                    {
                        this.SendValueChanged(this.pendingParameter);
                    }
                }
                this.isRecording = false;
            }

            /// <summary>
            /// Losing focus ends recording the same way an explicit "status" false does.
            /// </summary>
            private void OnConfigurationWindowDeactivated(Object sender, EventArgs e)
                => this.StopRecording();

            /// <summary>
            /// Boolean.ToString gives "True" or "False". Lower-casing gives "true" or "false", the
            /// same words TryGetBooleanPropertyValue accepts.
            /// </summary>
            private void SendRecordingStatus()
            {
                this.host.ControlPropertyValueChanged(this.pluginName, this.editorKey.Name, "status", this.isRecording.ToString().ToLower());
            }

            /// <summary>
            /// A final shortcut sends its value, ends the recording and reports status "false".
            /// </summary>
            private void OnKeyboardShortcutRecorded(Object sender, NativeKeyboardShortcutEventArgs e)
            {
                this.SendValueChanged(e);
                this.isRecording = false;
                this.SendRecordingStatus();
            }

            /// <summary>
            /// An intermediate shortcut updates the value and keyboardKey while recording goes on.
            /// </summary>
            private void OnKeyboardShortcutModified(Object sender, NativeKeyboardShortcutEventArgs e)
            {
                this.SendValueChanged(e);
            }

            /// <summary>
            /// Cancel only ends the recording and reports the status. The value cleared at start is
            /// left as it is.
            /// </summary>
            private void OnKeyboardShortcutCanceled(Object sender, EventArgs e)
            {
                this.isRecording = false;
                this.SendRecordingStatus();
            }

            /// <summary>
            /// Saves the key for StopRecording's check and builds the parameter from the event.
            /// When the event has no display name, the key's own display name is used.
            /// </summary>
            private void SendValueChanged(NativeKeyboardShortcutEventArgs e)
            {
                this.keyboardKey = e.KeyboardKey;
                var actionEditorKeyboardKeyParameters = new ActionEditorKeyboardKeyParameter(
                    e.KeyboardKey,
                    e.KeyboardLayoutId,
                    e.DisplayName ?? e.KeyboardKey.GetDisplayName(),
                    e.NativeData);

                this.SendValueChanged(actionEditorKeyboardKeyParameters);
            }

            /// <summary>
            /// Enter stops recording through StopRecording. A backslash is swapped for a character
            /// from the clipboard, and if the clipboard has none the keystroke is ignored and
            /// recording continues. Any other control character is ignored. Otherwise the character
            /// becomes the value and recording ends. A typed backslash therefore cannot itself be
            /// recorded.
            /// </summary>
            private void OnUnicodeCharacterRecorded(Object sender, NativeKeyboardUnicodeCharacterEventArgs e)
            {
                var unicodeChar = e.UnicodeChar;

                if ('\r' == unicodeChar)
                {
                    this.StopRecording();
                    return;
                }
                if ('\\' == unicodeChar)
                {
                    if (this.TryGetClipboardCharacter(out var newCharacter))
                    {
                        unicodeChar = newCharacter;
                    }
                    else
                    {
                        return;
                    }
                }
                else if (Char.IsControl(unicodeChar)) // ignore control characters
                {
                    return;
                }

                var actionEditorKeyboardKeyParameter = new ActionEditorKeyboardKeyParameter(unicodeChar);
                this.SendValueChanged(actionEditorKeyboardKeyParameter);
                this.isRecording = false;
                this.SendRecordingStatus();
            }

            private void OnUnicodeCharacterRecordingCanceled(Object sender, EventArgs e)
            {
                this.isRecording = false;
                this.SendRecordingStatus();
            }

            /// <summary>
            /// Only "true" or "false", in any letter case, are accepted. Anything else, such as "1"
            /// or "yes", is logged, gives false and leaves boolValue false.
            /// </summary>
            private Boolean TryGetBooleanPropertyValue(String value, out Boolean boolValue)
            {
                if (value.EqualsNoCase("true"))
                {
                    boolValue = true;
                    return true;
                }
                else if (value.EqualsNoCase("false"))
                {
                    boolValue = false;
                    return true;
                }
                Tracer.Warning($"Property value {value} is not a boolean value!");

                boolValue = false;
                return false;
            }

            /// <summary>
            /// A first pass returns the first character that is neither a control character nor
            /// whitespace. A second pass accepts whitespace. Examples: "  \tA" gives 'A', "  "
            /// gives ' ', and "\r\n" or an empty clipboard gives false with character '\0'.
            /// </summary>
            private Boolean TryGetClipboardCharacter(out Char character)
            {
                character = '\0';
                var text = this.nativeMethods.ClipboardGetText();  // May be null
                if (!String.IsNullOrEmpty(text))
                {
                    foreach (Char clipboardChar in text)  // Get first non-control character skipping any whitespaces
                    {
                        if (!Char.IsControl(clipboardChar))
                        {
                            if (!Char.IsWhiteSpace(clipboardChar))
                            {
                                character = clipboardChar;
                                return true;
                            }
                        }
                    }
                    foreach (Char clipboardChar in text)  // Get first non-control character, may be whitespace
                    {
                        if (!Char.IsControl(clipboardChar))
                        {
                            character = clipboardChar;
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// A null parameter becomes a null value and display name, which StartRecording uses to
            /// clear the control.
            /// </summary>
            private void SendValueChanged(ActionEditorKeyboardKeyParameter actionEditorKeyboardKeyParameters)
            {
                this.SendValueChanged(actionEditorKeyboardKeyParameters?.ToString(), actionEditorKeyboardKeyParameters?.DisplayName);
            }

            /// <summary>
            /// Empty strings are turned into null, so the host always receives null for "no value".
            /// </summary>
            private void SendValueChanged(String value, String displayName)
            {
                this.host.ControlValueChanged(
                    this.pluginName,
                    this.editorKey.Name,
                    String.IsNullOrEmpty(value) ? null : value,
                    String.IsNullOrEmpty(displayName) ? null : displayName);
            }

            /// <summary>
            /// A behavior that is neither of these two makes both checks false. Start and Stop then
            /// use the shortcut events, and the Ensure checks below fail.
            /// </summary>
            private Boolean IsKeyboardChar() => ActionEditorKeyboardKeyBehavior.KeyboardChar == this.editorKey.Behavior;
            private Boolean IsKeyboardKey() => ActionEditorKeyboardKeyBehavior.KeyboardKey == this.editorKey.Behavior;

            /// <summary>
            /// Guards properties that only make sense in character mode, logging a warning and
            /// returning false otherwise.
            /// </summary>
            private Boolean EnsureKeyboardChar()
            {
                if (this.IsKeyboardChar())
                {
                    return true;
                }
                Tracer.Warning($"EnsureKeyboardChar not keyboardChar !");
                return false;
            }

            /// <summary>
            /// Counterpart for key mode, used by the "vk" and modifier properties.
            /// </summary>
            private Boolean EnsureKeyboardKey()
            {
                if (this.IsKeyboardKey())
                {
                    return true;
                }
                Tracer.Warning($"EnsureKeyboardKey not keyboardKey !");
                return false;
            }

            /// <summary>
            /// The active layout is cast to UInt32 and passed to the parameter setters that depend
            /// on the layout.
            /// </summary>
            private UInt32 GetKeyboardLayoutId() => (UInt32)this.nativeKeyboard.GetActiveKeyboardLayout();
        }
    }
}
