/*
 * Wraps a client application with one helper that sends a named key sequence, looked up
 * case-insensitively, through the plugin keyboard API.
 */
namespace EvteFen
{
    using System;

    public class VirtualPluginApplication : ClientApplication
    {
        #region Constructors

        public VirtualPluginApplication()
        {
        }

        #endregion Constructors

        #region Public and internal methods

        public void ExecuteShortcuts(DictionaryNoCase<KeyboardKey[]> shortcuts, String actionParameter, Int32 diff)
        {
            // Execute the list of physical keys in order.
            if (shortcuts.TryGetValueSafe(actionParameter, out var keyboardKeys))
            {
                // Gets the absolute difference, so -3 and 3 both pass 3; an unknown name sends
                // nothing.
                this.Plugin.KeyboardApi.SendShortcut(keyboardKeys, Math.Abs(diff));
            }
        }

        #endregion Public and internal methods
    }
}
