/*
 * Tracks one dial adjustment at a time through a global mouse monitor, and places windows on the
 * main thread. StartAdjustment records the device and control ids and installs the monitor while
 * holding _adjustmentLock. OnMouseEvent reads the ids under that same lock and turns each drag
 * into a changed event carrying a rounded vertical delta. A left-button release becomes a stopped
 * event and also removes the monitor. Events are raised after the lock is released, through
 * Helpers.BeginInvoke, with NativeBlock.Instance as the sender.
 */
namespace Zalbevan
{
    using System;

    using AppKit;

    using CoreGraphics;

    using Foundation;

    /// <summary>
    /// The macOS half of <see cref="NativeBlock"/>: a dial adjustment follows the pointer while the
    /// user drags it with the left button (vertical movement, in points), and the Block page's window
    /// is docked to a screen edge and kept above the others without taking the focus.
    /// </summary>
    public partial class NativeBlock
    {
        /// <summary>
        /// Guards the monitor and both ids together, so an event never pairs one adjustment's
        /// monitor with another's ids.
        /// </summary>
        private readonly Object _adjustmentLock = new Object();

        /// <summary>
        /// Non-null only while an adjustment is in progress. OnMouseEvent treats null as the signal
        /// to drop late events.
        /// </summary>
        private NSObject _mouseMonitor;

        private String _adjustmentDeviceId;

        private Int32 _adjustmentControlId;

        public void StartAdjustment(String deviceId, Int32 controlId)
        {
            lock (this._adjustmentLock)
            {
                // A new adjustment ends the one in progress.
                this.StopAdjustment();

                // The ids are stored before the monitor is installed, so the first event delivered
                // already sees them.
                this._adjustmentDeviceId = deviceId;
                this._adjustmentControlId = controlId;
                this._mouseMonitor = NSEvent.AddGlobalMonitorForEventsMatchingMask(NSEventMask.LeftMouseDragged | NSEventMask.LeftMouseUp, this.OnMouseEvent);
            }

            // Ending an earlier adjustment inside StartAdjustment raises no stopped event for it;
            // only a button release raises that event.
            Raise(this._adjustmentStarted, new NativeBlockAdjustmentStartedEventArgs(deviceId, controlId));
        }

        private void OnMouseEvent(NSEvent mouseEvent)
        {
            String deviceId;
            Int32 controlId;
            lock (this._adjustmentLock)
            {
                // Ignores a release that was already handled and any event that was queued before
                // the monitor was removed.
                if (this._mouseMonitor == null)
                {
                    return;
                }

                // The ids are copied while the lock is held, so a concurrent StartAdjustment
                // cannot swap them before the event is raised.
                deviceId = this._adjustmentDeviceId;
                controlId = this._adjustmentControlId;
                if (mouseEvent.Type == NSEventType.LeftMouseUp)
                {
                    this.StopAdjustment();
                }
            }

            if (mouseEvent.Type == NSEventType.LeftMouseUp)
            {
                Raise(this._adjustmentStopped, new NativeBlockAdjustmentStoppedEventArgs(deviceId, controlId));
            }
            else
            {
                // Rounding uses banker's rounding: 2.6 gives 3, 1.5 gives 2, and 0.5 gives 0. A
                // delta that rounds to 0 raises nothing.
                var dY = (Int32)Math.Round((Double)mouseEvent.DeltaY);
                if (dY != 0)
                {
                    Raise(this._adjustmentChanged, new NativeBlockAdjustmentChangedEventArgs(deviceId, controlId, dY));
                }
            }
        }

        /// <summary>
        /// Does nothing when no monitor is installed. Both callers hold _adjustmentLock.
        /// </summary>
        private void StopAdjustment()
        {
            if (this._mouseMonitor != null)
            {
                NSEvent.RemoveMonitor(this._mouseMonitor);
                this._mouseMonitor = null;
            }
        }

        private static void Raise<T>(EventHandler<T> handler, T e) where T : EventArgs
        {
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, NativeBlock.Instance, e);
            }
        }

        /// <summary>Places the window along the edge of the screen it is on, at the edge's full length.</summary>
        public void DockWindow(Int32 windowHandle, NativeBlockEdge edge)
        {
            NSApplication.SharedApplication.InvokeOnMainThread(() =>
            {
                // The handle is an AppKit window number. When no window of this application has
                // it, a warning is logged and nothing changes.
                var window = NSApplication.SharedApplication.WindowWithWindowNumber(windowHandle);
                if (window == null)
                {
                    Tracer.Warning($"NativeBlock.DockWindow: no window {windowHandle}");
                    return;
                }

                // VisibleFrame leaves out the menu bar and Dock. Screen coordinates start at the
                // bottom left, so Top uses Y + Height - frame.Height: with a visible frame at Y 0,
                // height 800, and a window 100 high, the window goes to Y 700.
                var screen = (window.Screen ?? NSScreen.MainScreen).VisibleFrame;
                var frame = window.Frame;
                // Left and Right keep the window's width, and Top and the default case keep its
                // height. Any edge value other than Left, Right or Top docks to the bottom.
                var docked = edge switch
                {
                    NativeBlockEdge.Left => new CGRect(screen.X, screen.Y, frame.Width, screen.Height),
                    NativeBlockEdge.Right => new CGRect(screen.X + screen.Width - frame.Width, screen.Y, frame.Width, screen.Height),
                    NativeBlockEdge.Top => new CGRect(screen.X, screen.Y + screen.Height - frame.Height, screen.Width, frame.Height),
                    _ => new CGRect(screen.X, screen.Y, screen.Width, frame.Height)
                };

                window.SetFrame(docked, true);
            });
        }

        /// <summary>Keeps the window above normal windows; it no longer becomes the key window when clicked.</summary>
        public void SetMainWindowTopMostAndNoActive(Int32 windowHandle)
        {
            NSApplication.SharedApplication.InvokeOnMainThread(() =>
            {
                var window = NSApplication.SharedApplication.WindowWithWindowNumber(windowHandle);
                if (window == null)
                {
                    Tracer.Warning($"NativeBlock.SetMainWindowTopMostAndNoActive: no window {windowHandle}");
                    return;
                }

                window.Level = NSWindowLevel.Floating;
                // The |= adds the non-activating style and keeps the window's existing style bits.
                window.StyleMask |= NSWindowStyle.NonactivatingPanel;
            });
        }
    }
}
