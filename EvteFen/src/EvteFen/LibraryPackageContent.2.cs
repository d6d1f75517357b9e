/*
 * Pairs a library package's info with the items it contains. The item list starts empty and
 * callers fill it through the property; the list object itself can't be swapped, only its contents
 * changed.
 */
namespace EvteFen
{
    #region Usings

    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    using Newtonsoft.Json;

    #endregion

    public class LibraryPackageContent
    {
        #region Private Fields

        private readonly LibraryPackageInfo _libraryPackageInfo;
        private readonly List<LibraryPackageItem> _libraryPackageItems = new List<LibraryPackageItem>();

        #endregion

        #region Public Properties

        public LibraryPackageInfo LibraryPackageInfo => this._libraryPackageInfo;

        public List<LibraryPackageItem> LibraryPackageItems => this._libraryPackageItems;

        #endregion

        #region Constructors

        public LibraryPackageContent(LibraryPackageInfo libraryPackageInfo)
        {
            this._libraryPackageInfo = libraryPackageInfo;
        }

        #endregion
    }
}
