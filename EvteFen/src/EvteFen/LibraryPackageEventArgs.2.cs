/*
 * Abstract base for library package event data, holding the package type and name that derived
 * event args share. Both are set once by the constructor; derived classes pass them through and
 * add their own fields, such as a client id or an operation.
 */
namespace EvteFen
{
    #region Usings

    using System;

    using Newtonsoft.Json;

    #endregion

    public abstract class LibraryPackageEventArgs : EventArgs
    {
        #region Private Fields

        private readonly LibraryPackageType _libraryPackageType;
        private readonly String _libraryPackageName;

        #endregion

        #region Public Properties
        
        public LibraryPackageType LibraryPackageType => this._libraryPackageType;

        public String LibraryPackageName => this._libraryPackageName;

        #endregion

        #region Constructors

        public LibraryPackageEventArgs(LibraryPackageType libraryPackageType, String libraryPackageName)
        {
            this._libraryPackageType = libraryPackageType;
            this._libraryPackageName = libraryPackageName;
        }

        #endregion
    }
}
