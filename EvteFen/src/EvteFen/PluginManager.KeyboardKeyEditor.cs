namespace EvteFen
{
    using System;

    using Zalbevan;

    public partial class PluginManager
    {
        /// <summary>
        /// The property names the configuration window sets on a keyboard key control of an action
        /// editor (and the one it is told back), and the characters the recording reacts to. The names are those
        /// the other copy of this session (PluginManager.ActionEditorSession.2.cs) uses in plain sight.
        /// </summary>
        private partial class ActionEditorSession
        {
            // "true" starts recording a key, "false" stops it.
            private const String PN_TRIGGER = "status";

            // One character typed into the control.
            private const String PN_CHAR = "char";

            // A key picked by its virtual key code.
            private const String PN_KEYBOARD_KEY = "vk";

            // Take the character from the clipboard.
            private const String PN_PASTE = "clipboard";

            // Sent to the window: whether recording is on.
            private const String PN_RECORDING = "status";

            // Ctrl+V while recording a character pastes from the clipboard.
            private const Char CTRL_V = '\u0016';

            // No character.
            private const Char DEFAULT_KEYBOARD_CHAR = '\0';

            /// <summary>
            /// The window asks for the recording state by its property name ("true"/"false", as
            /// it is sent); the control has no other readable property. Called as SetPropertyValue is: the control's
            /// value first, then the property name.
            /// </summary>
            public String GetPropertyValue(String name, String propertyName)
            {
                return propertyName.EqualsNoCase(PN_RECORDING) ? this.isRecording.ToString().ToLower() : null;
            }
        }
    }
}
