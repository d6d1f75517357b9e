namespace Zalbevan
{
    using System;

    /// <summary>File operations on a path, in the form the service's profile code calls them.</summary>
    public static class FilePathExtensions
    {
        /// <summary>The text of the file; null when it does not exist or cannot be read.</summary>
        public static String ReadTextFile(this String filePath) => IoHelpers.ReadTextFile(filePath);
    }
}
