namespace Zalbevan
{
    using System;

    /// <summary>
    /// The square sizes in which plugins draw action images; the value is the width in pixels.
    /// </summary>
    public enum PluginImageSize
    {
        None = 0,
        Width40 = 40,
        Width48 = 48,
        Width50 = 50,
        Width60 = 60,
        Width90 = 90,
        Default = Width90,
        Width116 = 116,
        Width256 = 256,
        Width300 = 300,
    }

    public static class PluginImageSizeExtensions
    {
        public static Int32 GetWidth(this PluginImageSize imageSize) => (Int32)imageSize;

        public static Int32 GetSize(this PluginImageSize imageSize) => (Int32)imageSize;
    }
}
