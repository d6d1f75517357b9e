/*
 * Adds keyboard-behaviour checks to the action editor session, declares the host callback
 * interface and gives ActionEditorState a helper that reads its message list. The two Ensure
 * methods return true when the check passes and otherwise log a resource-supplied warning through
 * Tracer and return false, so callers can stop on a false result.
 */
using System.Collections.Generic;
using Zalbevan;

namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class PluginManager
    {
        private partial class ActionEditorSession
        {
            private bool IsKeyboardKey() => (ActionEditorKeyboardKeyBehaviour.Key == this.control.Behavior);

            private bool EnsureKeyboardChar()
            {
                if (this.IsKeyboardChar())
                {
                    return true;
                }

                Tracer.Warning(StringResources.GetString(41892));
                return false;
            }

            private bool EnsureKeyboardKey()
            {
                if (this.IsKeyboardKey())
                {
                    return true;
                }

                Tracer.Warning(StringResources.GetString(41515));
                return false;
            }

            private UInt32 GetKeyboardLayout2() => (UInt32)this.keyboard.GetActiveKeyboardLayout();
        }

        /// <summary>
        /// Control value and property value changes are both reported by action name and action
        /// parameter, but only a control value change also carries a plugin name.
        /// </summary>
        internal interface IPluginHost
        {
            INativeApi GetNativeApi();
            /// <summary>
            /// EvteFen here resolves to Zalbevan.EvteFen through the alias above, not to this
            /// namespace.
            /// </summary>
            EvteFen GetEvteFen();
            void ControlValueChanged(string pluginName, string actionName, string actionParameter, string newValue);
            void ControlPropertyValueChanged(string actionName, string actionParameter, string propertyName, string newValue);
        }
    }
}

internal static class ActionEditorStateExtensions
{
    public static List<ActionEditorMessage> GetMessages(this ActionEditorState state)
    {
        // Returns null when the state has no property under this resource-supplied name; a stored
        // value that is not a List of ActionEditorMessage makes the cast throw
        // InvalidCastException.
        if (!state.TryGetPropertyValue(StringResources.GetString(43638), out var container))
        {
            return null;
        }

        return (List<ActionEditorMessage>)container;
    }
}
