/*
 * Event data for a change to the list of library packages: the base class holds which package
 * changed, by type and name, and this class adds the operation performed, fixed at construction.
 */
namespace EvteFen
{
    #region Usings

    using System;

    using Newtonsoft.Json;

    #endregion

    public class LibraryPackageListChangedEventArgs : LibraryPackageEventArgs
    {
        #region Private Fields
        
        private readonly LibraryPackageOperation _operation;

        #endregion

        #region Public Properties

        public LibraryPackageOperation Operation => this._operation;

        #endregion

        #region Constructors

        public LibraryPackageListChangedEventArgs(LibraryPackageType libraryPackageType, String libraryPackageName, LibraryPackageOperation operation)
            : base(libraryPackageType, libraryPackageName)
        {
            this._operation = operation;
        }

        #endregion
    }
}
