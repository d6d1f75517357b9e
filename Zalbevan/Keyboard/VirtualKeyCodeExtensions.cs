namespace Zalbevan
{
    using System;

    public static class VirtualKeyCodeExtensions
    {
        /// <summary>
        /// True for the Shift, Ctrl, Alt (Option) and Windows (Command) keys, generic, left or right.
        /// </summary>
        public static Boolean IsModifierKey(this VirtualKeyCode virtualKeyCode)
        {
            switch ((VirtualKeyCodes)virtualKeyCode)
            {
                case VirtualKeyCodes.VK_SHIFT:
                case VirtualKeyCodes.VK_CONTROL:
                case VirtualKeyCodes.VK_MENU:
                case VirtualKeyCodes.VK_LSHIFT:
                case VirtualKeyCodes.VK_RSHIFT:
                case VirtualKeyCodes.VK_LCONTROL:
                case VirtualKeyCodes.VK_RCONTROL:
                case VirtualKeyCodes.VK_LMENU:
                case VirtualKeyCodes.VK_RMENU:
                case VirtualKeyCodes.VK_LWIN:
                case VirtualKeyCodes.VK_RWIN:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// True for the keys whose scan code carries the 0xE0 prefix (the extended keys of the
        /// enhanced keyboard): right Ctrl and Alt, the navigation block, the arrows, keypad Divide,
        /// Num Lock, Print Screen, Break, the Windows and Application keys and the browser, media
        /// and launch keys. The generic VK_CONTROL and VK_MENU are not extended.
        /// </summary>
        public static Boolean IsExtendedKey(this VirtualKeyCode virtualKeyCode)
        {
            switch ((VirtualKeyCodes)virtualKeyCode)
            {
                case VirtualKeyCodes.VK_CANCEL:
                case VirtualKeyCodes.VK_PRIOR:
                case VirtualKeyCodes.VK_NEXT:
                case VirtualKeyCodes.VK_END:
                case VirtualKeyCodes.VK_HOME:
                case VirtualKeyCodes.VK_LEFT:
                case VirtualKeyCodes.VK_UP:
                case VirtualKeyCodes.VK_RIGHT:
                case VirtualKeyCodes.VK_DOWN:
                case VirtualKeyCodes.VK_SNAPSHOT:
                case VirtualKeyCodes.VK_INSERT:
                case VirtualKeyCodes.VK_DELETE:
                case VirtualKeyCodes.VK_LWIN:
                case VirtualKeyCodes.VK_RWIN:
                case VirtualKeyCodes.VK_APPS:
                case VirtualKeyCodes.VK_SLEEP:
                case VirtualKeyCodes.VK_DIVIDE:
                case VirtualKeyCodes.VK_NUMLOCK:
                case VirtualKeyCodes.VK_RCONTROL:
                case VirtualKeyCodes.VK_RMENU:
                    return true;

                default:
                    // Browser, volume, media and launch keys
                    return virtualKeyCode >= (VirtualKeyCode)VirtualKeyCodes.VK_BROWSER_BACK
                        && virtualKeyCode <= (VirtualKeyCode)VirtualKeyCodes.VK_LAUNCH_APP2;
            }
        }
    }
}
