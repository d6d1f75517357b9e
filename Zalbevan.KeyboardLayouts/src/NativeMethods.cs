/*
 * Declares user32 functions for listing, loading and unloading keyboard layouts and for mapping a
 * virtual key to a scan code under a given layout, with their flag constants. SetLastError lets
 * callers read the Win32 error through Marshal.GetLastWin32Error after a failing call.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalbevan
{
    internal class NativeMethods
    {
        public const uint KLF_ACTIVATE = 0x00000001;
        public const uint KLF_NOTELLSHELL = 0x00000080;

        public const uint MAPVK_VK_TO_VSC_EX = 0x00000004;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int GetKeyboardLayoutList(int nBuff, IntPtr[] lpList);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr LoadKeyboardLayout(String pwszKLID, UInt32 flags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern UInt32 MapVirtualKeyEx(UInt32 uCode, UInt32 uMapType, IntPtr dwhkl);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern Boolean UnloadKeyboardLayout(IntPtr hkl);
    }
}
