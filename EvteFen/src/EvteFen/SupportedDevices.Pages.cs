namespace EvteFen
{
    using System;

    public static partial class SupportedDevices
    {
        /// <summary>
        /// The buttons of one touch page of the layouts: folders fill pages of this many buttons,
        /// whatever the device shows.
        /// </summary>
        public const Int32 NumberOfButtons = ProfileLayout20.NumberOfTouchButtons;
    }
}
