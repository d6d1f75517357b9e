namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    // Event argument of the library package updates available event
    // The event is sent when updates are available for library packages
    public class LibraryPackageUpdatesAvailableEventArgs : EventArgs
    {
        private readonly List<LibraryPackageInfo> _updates;

        public List<LibraryPackageInfo> Updates => _updates;

        public LibraryPackageUpdatesAvailableEventArgs(IEnumerable<LibraryPackageInfo> updates)
        {
            // ToList copies the sequence at once, so later changes to the source do not show here;
            // a null sequence throws.
            _updates = updates.ToList();
        }

        public LibraryPackageUpdatesAvailableEventArgs(LibraryPackageInfo update)
        {
            // Always a one-element list, even when update is null.
            _updates = [update];
        }
    }
}
