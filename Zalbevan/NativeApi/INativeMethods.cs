/*
 * Groups every operating-system action the service performs directly, by topic. Most members act
 * at once and return nothing. Keyboard overloads that take a layout id return Boolean, and the
 * shorter ones default modifiers to ModifierKey.None.
 */
namespace Zalbevan
{
    using System;

    /// <summary>
    /// Keyboard, mouse and media-key simulation, processes, applications, clipboard and host
    /// information of the operating system.
    /// </summary>
    public interface INativeMethods
    {
        // Keyboard

        Int32 GetKeyboardLayout();

        /// <summary>
        /// The overload with settings takes a KeyboardShortcutSettings in addition; otherwise the
        /// two are the same.
        /// </summary>
        Boolean SendKeyboardShortcut(Char c, ModifierKey modifierKeys, Int32 keyboardLayoutId);

        Boolean SendKeyboardShortcut(Char c, ModifierKey modifierKeys, Int32 keyboardLayoutId, KeyboardShortcutSettings keyboardShortcutSettings);

        Boolean SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId);

        /// <summary>
        /// Unlike the layout-id overloads above, these return nothing and use no explicit layout.
        /// </summary>
        void SendKeyboardShortcut(Char keyChar, ModifierKey modifierKeys = ModifierKey.None);

        void SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None);

        void SendKeyboardShortcut(KeyboardKey key);

        void SendKeyboardEvent(Boolean isPressed, VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = ModifierKey.None);

        void SendChar(Char c);

        void SendString(String text);

        // Mouse

        void MouseButtonDown(MouseButton mouseButton);

        void MouseButtonUp(MouseButton mouseButton);

        void MouseClick(MouseButton mouseButton);

        void MouseDoubleClick(MouseButton mouseButton);

        void MouseMove(Int32 dx, Int32 dy);

        void MouseWheelMove(Int32 ticks);

        void MouseHorizontalWheelMove(Int32 ticks);

        // Media keys

        void SystemVolumeToggleMute();

        void SystemVolumeUp();

        void SystemVolumeDown();

        void MediaPlayPause();

        void MediaStop();

        void MediaNextTrack();

        void MediaPrevTrack();

        // Processes

        void KillProcess(Int32 processId);

        /// <summary>
        /// Processes can be queried and activated either by name or by numeric id, through paired
        /// overloads.
        /// </summary>
        Boolean IsProcessRunning(String processName);

        Boolean IsProcessRunning(Int32 processId);

        NativeProcess[] GetRunningProcesses();

        NativeProcess GetActiveProcess();

        String GetActiveProcessName();

        void ActivateProcess(Int32 processId);

        void ActivateProcess(String processName);

        // Applications

        NativeApplication[] GetInstalledApplications();

        NativeApplication[] GetRunningApplications();

        /// <summary>
        /// Looks up a single application by its file path, whereas the two members above return
        /// arrays.
        /// </summary>
        NativeApplication GetNativeApplication(String applicationPath);

        /// <summary>
        /// Opens a file or folder as the desktop does: a folder in a window, a file in its application.
        /// </summary>
        void OpenPath(String path);

        // Clipboard

        void ClipboardSetText(String text);

        String ClipboardGetText();

        void ClipboardClear();

        // System

        Version GetOperatingSystemVersion();

        String GetHostId();

        SoundDeviceInfo[] GetSoundOutputDevices();

        void FreeUnusedProcessMemory();
    }
}
