namespace Zalbevan
{
    using System;

    /// <summary>
    /// What a plugin tells about itself: names, author, version, icons and colours (packed
    /// 0xAARRGGBB, see BitmapColor).
    /// </summary>
    public class PluginInfo
    {
        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Description { get; set; }

        public String Author { get; set; }

        public String Copyright { get; set; }

        public String Homepage { get; set; }

        public String Version { get; set; }

        public BitmapImage Icon16x16 { get; set; }

        public BitmapImage Icon32x32 { get; set; }

        public BitmapImage Icon48x48 { get; set; }

        public BitmapImage Icon256x256 { get; set; }

        /// <summary>
        /// The largest icon the plugin has.
        /// </summary>
        public BitmapImage Icon => this.Icon256x256 ?? this.Icon48x48 ?? this.Icon32x32 ?? this.Icon16x16;

        public UInt32 BackgroundColor { get; set; }

        public UInt32 ForegroundColor { get; set; }

        public UInt32 TextColor { get; set; }
    }
}
