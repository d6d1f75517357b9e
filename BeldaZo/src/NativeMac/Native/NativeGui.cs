/*
 * Turns the service's desktop requests into AppKit and IOKit calls. The status item is the only
 * state kept, and it is created and removed only inside main-thread blocks. Notifications go
 * straight to the default notification center. The configuration application is closed by matching
 * the bundle folder names of running applications. Idle-timer resets go through a native IOKit
 * declaration, and modifier keys are read from the flags current at the time of the call.
 */
namespace NativeMac.Native
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;

    using AppKit;

    using BeldaZo.Native;

    using CoreFoundation;

    using Foundation;

    using Zalbevan;

    /// <summary>
    /// The service's desktop interface on macOS: its status-bar item, notifications (the balloon
    /// tips), the configuration application, the user's idle timer and the held modifier keys.
    /// </summary>
    public class NativeGui : INativeGui
    {
        /// <summary>
        /// Compared with the last path segment of each running application's bundle URL. An
        /// application is terminated only when its bundle folder has exactly this name, wherever
        /// that folder sits.
        /// </summary>
        private const String ConfigurationApplicationBundleName = "Zalbevan Config.app";

        /// <summary>kIOPMUserActiveLocal: the user is active at this machine.</summary>
        private const Int32 UserActiveLocal = 0;

        /// <summary>
        /// Null while no icon is shown.
        /// </summary>
        private NSStatusItem _statusItem;

        /// <summary>
        /// Returns an IOKit status, where 0 means success, and writes the id of the declared
        /// assertion into assertionId.
        /// </summary>
        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
        private static extern Int32 IOPMAssertionDeclareUserActivity(IntPtr assertionName, Int32 userType, ref UInt32 assertionId);

        public void ShowTrayIcon(Boolean show)
        {
            // Status items are AppKit objects, so the change is queued to the main thread and may
            // happen after this method returns.
            NSApplication.SharedApplication.InvokeOnMainThread(() =>
            {
                // Only a change between hidden and shown does any work, so calling twice with show
                // true still leaves one item.
                if (show && this._statusItem == null)
                {
                    this._statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(NSStatusItemLength.Square);
                    this._statusItem.Button.Title = "Zalbevan";
                }
                else if (!show && this._statusItem != null)
                {
                    NSStatusBar.SystemStatusBar.RemoveStatusItem(this._statusItem);
                    this._statusItem = null;
                }
            });
        }

        public void ShowBalloonTip(String title, String text, BalloonTipIcon icon)
        {
            var notification = new NSUserNotification
            {
                Title = title,
                InformativeText = text,
                // Errors and warnings come with the alert sound, information quietly.
                SoundName = icon == BalloonTipIcon.Error || icon == BalloonTipIcon.Warning ? NSUserNotification.NSUserNotificationDefaultSoundName : null
            };

            NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(notification);
        }

        public void ShowUpdateAvailable(Boolean show, String version, String downloadUrl)
        {
            // Passing false does nothing; a notification already delivered is not withdrawn.
            if (!show)
            {
                return;
            }

            // The download URL is stored in UserInfo under the key "url", and a null URL is stored
            // as an empty string.
            var notification = new NSUserNotification
            {
                Title = EvteFen.ServiceStrings.UpdateAvailableTitle,
                InformativeText = $"{EvteFen.ServiceStrings.UpdateAvailableMessage} ({version})",
                UserInfo = new NSDictionary(new System.Collections.Generic.Dictionary<String, NSObject> { ["url"] = new NSString(downloadUrl ?? "") })
            };

            NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(notification);
        }

        public void OpenConfigurationWindow() => new NativeMethodsMac(this).LaunchConfigTool("");

        public void CloseConfigurationWindow()
        {
            // TrimEnd is needed because a directory path that ends in a slash makes GetFileName
            // return an empty string. For example, "/Applications/X.app/" would otherwise never
            // match.
            var configurationApplications = NSWorkspace.SharedWorkspace.RunningApplications
                .Where(a => a.BundleUrl?.Path != null && Path.GetFileName(a.BundleUrl.Path.TrimEnd('/')) == ConfigurationApplicationBundleName);

            foreach (var application in configurationApplications)
            {
                application.Terminate();
            }
        }

        public void ResetSystemIdleTimer()
        {
            // Declared user activity wakes the display and restarts the idle (screen saver, sleep) timer.
            UInt32 assertionId = 0;
            // The CFString only labels the assertion. Any nonzero status is logged as a warning
            // and not otherwise acted on.
            var result = IOPMAssertionDeclareUserActivity(new CFString("Zalbevan device activity").Handle, UserActiveLocal, ref assertionId);
            if (result != 0)
            {
                Tracer.Warning($"NativeGui.ResetSystemIdleTimer: IOPMAssertionDeclareUserActivity failed: {result}");
            }
        }

        public ModifierKey GetModifierKeys()
        {
            // Each mask is tested on its own, so combinations add up: holding Shift and Command
            // returns Shift | Command.
            var flags = NSEvent.CurrentModifierFlags;
            var modifierKeys = ModifierKey.None;
            if (flags.HasFlag(NSEventModifierMask.ShiftKeyMask))
            {
                modifierKeys |= ModifierKey.Shift;
            }

            if (flags.HasFlag(NSEventModifierMask.ControlKeyMask))
            {
                modifierKeys |= ModifierKey.Control;
            }

            if (flags.HasFlag(NSEventModifierMask.AlternateKeyMask))
            {
                modifierKeys |= ModifierKey.Alt;
            }

            if (flags.HasFlag(NSEventModifierMask.CommandKeyMask))
            {
                modifierKeys |= ModifierKey.Command;
            }

            return modifierKeys;
        }
    }
}
