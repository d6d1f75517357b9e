/*
 * Carries the details of an available update as five independent values: version text, download
 * location, release notes text, file size and a hash. Each property reads and writes its own
 * backing field with no checks, so any value, including null or a negative size, is stored as
 * given.
 */
namespace Zalbevan
{
    using System;

    public class CloudUpdateInfo
    {
        private String _version;
        
        private String _downloadUrl;
        
        private String _releaseInfo;
        
        private Int32 _fileSize;
        
        private Byte[] _hash;

        public String Version
        {
            get
            {
                return this._version;
            }
            set
            {
                this._version = value;
            }
        }

        public String DownloadUrl
        {
            get
            {
                return this._downloadUrl;
            }
            set
            {
                this._downloadUrl = value;
            }
        }

        public String ReleaseInfo
        {
            get
            {
                return this._releaseInfo;
            }
            set
            {
                this._releaseInfo = value;
            }
        }

        public Int32 FileSize
        {
            get
            {
                return this._fileSize;
            }
            set
            {
                this._fileSize = value;
            }
        }

        /// <summary>
        /// The getter returns the stored array reference itself, so a caller that changes its bytes
        /// changes them for every holder of this object.
        /// </summary>
        public Byte[] Hash
        {
            get
            {
                return this._hash;
            }
            set
            {
                this._hash = value;
            }
        }
    }
}
