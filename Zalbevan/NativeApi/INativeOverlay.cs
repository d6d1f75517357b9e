namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// The on-screen notification overlay: a primary text and icon, and a secondary text with one
    /// of the icons given at creation.
    /// </summary>
    public interface INativeOverlay
    {
        void Create(List<Byte[]> secondaryIcons, Stream fontStream);

        void Show(String primaryText, Byte[] primaryIcon, String secondaryText, Int32 secondaryIconIndex);

        void Hide();
    }
}
