/*
 * Optional icon overrides; the three colors go through BitmapColorConverter when serialized with
 * Newtonsoft.Json, and unset members are skipped when applied.
 */
using System;

using Zalbevan;

using Newtonsoft.Json;

internal class IconCustomizations
{
    [JsonConverter(typeof(BitmapColorConverter))]
    public BitmapColor BackgroundColor { get; set; }

    public Byte[] Image { get; set; }

    [JsonConverter(typeof(BitmapColorConverter))]
    public BitmapColor ImageColor { get; set; }

    public String Text { get; set; }

    [JsonConverter(typeof(BitmapColorConverter))]
    public BitmapColor TextColor { get; set; }
}
