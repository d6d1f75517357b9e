namespace EvteFen
{
    using System;

    public partial class ProfileLayoutButtonPage
    {
        /// <summary>
        /// The control count the pages of the device-side folders are created with: a full touch
        /// page.
        /// </summary>
        public const Int32 InitialColor = ProfileLayout20.NumberOfTouchButtons;

        /// <summary>
        /// Where a new dynamic touch page puts the button that opens it again: the index of the
        /// button, or none.
        /// </summary>
        public static class PageButtonPosition
        {
            // A negative index leaves every button free.
            public const Int32 NoButton = -1;

            // The middle button of the five-by-three touch page.
            public const Int32 Center = ProfileLayout20.NumberOfTouchButtons / 2;
        }
    }
}
