namespace Zalbevan
{
    using System;

    /// <summary>
    /// An image an action takes from an image library (a folder of images) by name, instead of
    /// drawing one.
    /// </summary>
    public class LibraryImage
    {
        public LibraryImage(String name, String folderPath)
        {
            this.Name = name;
            this.FolderPath = folderPath;
        }

        public String Name { get; }

        public String FolderPath { get; }
    }
}
