namespace Zalbevan
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Files embedded in the calling assembly (see AssemblyExtensions for how names match).
    /// </summary>
    public static class EmbeddedResources
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static String FindFile(String fileName) => Assembly.GetCallingAssembly().FindFile(fileName);

        /// <summary>
        /// The file's bytes; null when the assembly has no such file.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Byte[] ReadBinaryFile(String fileName) => Assembly.GetCallingAssembly().ReadBinaryFile(fileName);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static String ReadTextFile(String fileName) => Assembly.GetCallingAssembly().ReadTextFile(fileName);

        /// <summary>
        /// The embedded image; null when the assembly has no such file or it is not an image.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BitmapImage ReadImage(String fileName) => BitmapImage.TryCreateFromArray(Assembly.GetCallingAssembly().ReadBinaryFile(fileName), out var image) ? image : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Boolean ExtractFile(String fileName, String filePath) => Assembly.GetCallingAssembly().ExtractFile(fileName, filePath);
    }
}
