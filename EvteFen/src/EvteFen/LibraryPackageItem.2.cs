/*
 * One entry in a library package's content, pairing a file path with the name shown for it. Both
 * values are stored as given and read-only afterwards.
 */
namespace EvteFen
{
    #region Usings

    using System;

    #endregion

    public class LibraryPackageItem
    {
        #region Private Fields

        private readonly String _filePath;
        private readonly String _displayName;

        #endregion

        #region Public Properties

        public String FilePath => this._filePath;

        public String DisplayName => this._displayName;

        #endregion

        #region Constructors

        public LibraryPackageItem(String filePath, String displayName)
        {
            this._filePath = filePath;
            this._displayName = displayName;
        }

        #endregion
    }
}
