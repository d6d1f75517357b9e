/*
 * Wraps an OverlayMac: Create builds it from icons and a font stream, then Show and Hide forward
 * to it on the main thread.
 */
namespace BeldaZo.Native
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Foundation;

    using Zalbevan;
    using Zalbevan.Overlays;

    public class NativeOverlay : NSObject, INativeOverlay
    {
        public OverlayMac Overlay { get; set; }

        /// <summary>
        /// Exposes this constructor to the Objective-C runtime as the init selector.
        /// </summary>
        [Export("init")]
        public NativeOverlay()
        {
        }

        public void Create(List<Byte[]> secondaryIcons, Stream fontStream)
        {
            try
            {
                this.Overlay = new OverlayMac(secondaryIcons, fontStream);
            }
            catch (Exception ex)
            {
                // Failure is only traced, so Overlay keeps its earlier value, null on a new
                // instance.
                Tracer.Trace(ex, Constants.OverlayMacError);
            }
        }

        public void Hide()
        {
            // Queued, not run inline; Overlay is read when the action runs.
            this.BeginInvokeOnMainThread(() =>
            {
                Zalbevan.Helpers.TryExecuteAction(() => { this.Overlay.Hide(); });
            });
        }

        public void Show(String primaryText, Byte[] primaryIcon, String secondaryText, Int32 secondaryIconIndex)
        {
            this.BeginInvokeOnMainThread(() =>
            {
                Zalbevan.Helpers.TryExecuteAction(() => { this.Overlay.Show(primaryText, primaryIcon, secondaryText, secondaryIconIndex); });
            });
        }
    }
}
