namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The image libraries that action images name: folders of images shipped beside the service,
    /// &lt;binary&gt;/ImageLibraries/&lt;library&gt;/[&lt;language&gt;/], one library per plugin (by its name)
    /// and a common one. A library is indexed when it is added; an image is looked up by its name in
    /// the library of the given folder, in the given language first, and for a size by the file
    /// "&lt;name&gt;@&lt;width&gt;" before the file "&lt;name&gt;".
    /// </summary>
    public sealed class PluginImages
    {
        public const String DirectoryName = "ImageLibraries";

        public const String CommonLibraryName = "Common";

        private static readonly String[] ImageExtensions = { ".png", ".svg", ".jpg", ".jpeg", ".gif", ".bmp" };

        private readonly Object _lock = new Object();
        private readonly Dictionary<String, Dictionary<String, String>> _libraries = new Dictionary<String, Dictionary<String, String>>(StringComparer.OrdinalIgnoreCase);
        private String _rootDirectoryPath;

        public static PluginImages Instance { get; } = new PluginImages();

        private PluginImages()
        {
        }

        public Int32 NumberOfLibraries
        {
            get
            {
                lock (this._lock)
                {
                    return this._libraries.Count;
                }
            }
        }

        public void Init()
        {
            lock (this._lock)
            {
                this._libraries.Clear();
                this._rootDirectoryPath = Path.Combine(Helpers.GetZalbevanBinaryDirectory(), DirectoryName);
            }
        }

        public void Clear()
        {
            lock (this._lock)
            {
                this._libraries.Clear();
            }
        }

        /// <summary>Indexes a library (null: the common one), in a language or language-neutral; false when it does not exist.</summary>
        public Boolean AddImageLibrary(String libraryName, String language = null)
        {
            lock (this._lock)
            {
                var directoryPath = this.GetLibraryDirectoryPath(libraryName, language);
                if (directoryPath == null || !Directory.Exists(directoryPath))
                {
                    return false;
                }

                var images = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
                foreach (var filePath in Directory.EnumerateFiles(directoryPath).Where(path => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)))
                {
                    images[Path.GetFileNameWithoutExtension(filePath)] = filePath;
                }

                this._libraries[GetKey(libraryName, language)] = images;
                return true;
            }
        }

        public Boolean TryGetImage(LibraryImage libraryImage, PluginImageSize imageSize, out BitmapImage bitmap)
        {
            bitmap = null;
            return libraryImage != null && this.TryGetImage(libraryImage.Name, libraryImage.FolderPath, imageSize, null, out bitmap);
        }

        /// <summary>An image of the library of the folder (null: the common one), in the language first.</summary>
        public Boolean TryGetImage(String imageName, String libraryName, PluginImageSize imageSize, String language, out BitmapImage bitmap)
        {
            bitmap = null;
            if (String.IsNullOrEmpty(imageName))
            {
                return false;
            }

            String filePath = null;
            lock (this._lock)
            {
                foreach (var key in new[] { GetKey(libraryName, language), GetKey(libraryName, null) }.Distinct())
                {
                    if (this._libraries.TryGetValue(key, out var images)
                        && (images.TryGetValue($"{imageName}@{imageSize.GetWidth()}", out filePath) || images.TryGetValue(imageName, out filePath)))
                    {
                        break;
                    }

                    filePath = null;
                }
            }

            bitmap = filePath == null ? null : BitmapImage.FromFile(filePath);
            return bitmap != null;
        }

        private String GetLibraryDirectoryPath(String libraryName, String language)
        {
            if (this._rootDirectoryPath == null)
            {
                return null;
            }

            var libraryDirectoryPath = Path.Combine(this._rootDirectoryPath, String.IsNullOrEmpty(libraryName) ? CommonLibraryName : libraryName);
            return String.IsNullOrEmpty(language) ? libraryDirectoryPath : Path.Combine(libraryDirectoryPath, language);
        }

        private static String GetKey(String libraryName, String language)
            => $"{(String.IsNullOrEmpty(libraryName) ? CommonLibraryName : libraryName)}/{language}";
    }
}
