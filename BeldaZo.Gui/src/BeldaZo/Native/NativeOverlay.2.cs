/*
 * Connects an INativeOverlay caller to an OverlayMac instance. Create builds the overlay, and Show
 * and Hide use it afterwards. Each of those calls is queued onto the main thread and wrapped by
 * Helpers.TryExecuteAction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Foundation;
using Zalbevan;
using Zalbevan.Overlays;

namespace BeldaZo.Native;

public class NativeOverlay : NSObject, INativeOverlay
{
    public OverlayMac Overlay { get; set; }

    public void Create(List<Byte[]> secondaryIcons, Stream fontStream)
    {
        try
        {
            this.Overlay = new OverlayMac(secondaryIcons, fontStream);
        }
        catch (Exception ex)
        {
            // If construction throws, the error is traced and Overlay keeps whatever value it had
            // before.
            Tracer.Trace(ex, "NativeOverlay.Create");
        }
    }

    public void Hide()
    {
        this.BeginInvokeOnMainThread(() => Helpers.TryExecuteAction(() => { this.Overlay.Hide(); }));
    }

    public void Show(String primaryText, Byte[] primaryIcon, String secondaryText, Int32 secondaryIconIndex)
    {
        this.BeginInvokeOnMainThread(() =>
        {
            Helpers.TryExecuteAction(() =>
            {
                this.Overlay.Show(primaryText, primaryIcon, secondaryText, secondaryIconIndex);
            });
        });
    }
}
