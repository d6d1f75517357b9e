/*
 * Signals that a package's content changed, carrying only the type and name from the base class.
 */
using System;

namespace EvteFen
{
    public class LibraryPackageContentChangedEventArgs : LibraryPackageEventArgs
    {
        public LibraryPackageContentChangedEventArgs(LibraryPackageType libraryPackageType, String libraryPackageName)
        : base(libraryPackageType, libraryPackageName)
        {
        }
    }
}
