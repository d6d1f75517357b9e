namespace Zalbevan
{
    using System;

    /// <summary>
    /// The on-screen "Block" device page: a dial adjustment the user makes with the pointer, and
    /// the page's window docked to a screen edge.
    /// </summary>
    public interface INativeBlock
    {
        event EventHandler<NativeBlockAdjustmentStartedEventArgs> AdjustmentStarted;

        event EventHandler<NativeBlockAdjustmentChangedEventArgs> AdjustmentChanged;

        event EventHandler<NativeBlockAdjustmentStoppedEventArgs> AdjustmentStopped;

        void StartAdjustment(String deviceId, Int32 controlId);

        void DockWindow(Int32 windowHandle, NativeBlockEdge edge);

        void SetMainWindowTopMostAndNoActive(Int32 windowHandle);
    }

    public enum NativeBlockEdge
    {
        Left,
        Top,
        Right,
        Bottom
    }

    public class NativeBlockAdjustmentStartedEventArgs : EventArgs
    {
        public NativeBlockAdjustmentStartedEventArgs(String deviceId, Int32 controlId)
        {
            this.DeviceId = deviceId;
            this.ControlId = controlId;
        }

        public String DeviceId { get; }

        public Int32 ControlId { get; }
    }

    public class NativeBlockAdjustmentChangedEventArgs : NativeBlockAdjustmentStartedEventArgs
    {
        public NativeBlockAdjustmentChangedEventArgs(String deviceId, Int32 controlId, Int32 dY) : base(deviceId, controlId) => this.DY = dY;

        /// <summary>The pointer's vertical movement since the last change, in points (down is positive).</summary>
        public Int32 DY { get; }
    }

    public class NativeBlockAdjustmentStoppedEventArgs : NativeBlockAdjustmentStartedEventArgs
    {
        public NativeBlockAdjustmentStoppedEventArgs(String deviceId, Int32 controlId) : base(deviceId, controlId)
        {
        }
    }
}
