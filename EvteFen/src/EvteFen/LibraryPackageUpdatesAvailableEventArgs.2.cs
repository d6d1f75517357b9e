/*
 * Event data listing the packages for which updates are available.
 */
namespace EvteFen
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.Linq;

    #endregion

    public class LibraryPackageUpdatesAvailableEventArgs : EventArgs
    {
        #region Private Fields
        
        private readonly List<LibraryPackageInfo> _updates;

        #endregion

        #region Public Properties

        public List<LibraryPackageInfo> Updates => this._updates;

        #endregion

        #region Constructors

        public LibraryPackageUpdatesAvailableEventArgs(IEnumerable<LibraryPackageInfo> updates)
        {
            // Materialized once with ToList, so the list is a snapshot detached from the source
            // sequence; a null sequence throws ArgumentNullException.
            this._updates = updates.ToList();
        }

        #endregion
    }
}
