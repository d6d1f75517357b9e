/*
 * Reads and writes colours so that an invalid colour appears as JSON null in both directions, and
 * a round trip keeps "no colour". Every accepted input is passed through the packed BitmapColor
 * constructor, so its rules apply: a zero alpha byte means opaque, and a packed 0 is invalid.
 */
namespace Zalbevan
{
    using System;
    using System.Globalization;

    using Newtonsoft.Json;

    /// <summary>
    /// BitmapColor in JSON: written as the packed 0xAARRGGBB number; read from a number, from
    /// "#RRGGBB" / "#AARRGGBB" text, or null (no colour).
    /// </summary>
    public class BitmapColorConverter : JsonConverter<BitmapColor>
    {
        public override void WriteJson(JsonWriter writer, BitmapColor value, JsonSerializer serializer)
        {
            if (value.IsValid())
            {
                writer.WriteValue(value.ARGB);
            }
            else
            {
                writer.WriteNull();
            }
        }

        public override BitmapColor ReadJson(JsonReader reader, Type objectType, BitmapColor existingValue, Boolean hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    return BitmapColor.Invalid;
                case JsonToken.Integer:
                    // An integer with alpha byte 0, such as 0xFF0000, becomes opaque red, and 0
                    // gives an invalid colour. A negative or too large number makes Convert throw.
                    return new BitmapColor(Convert.ToUInt32(reader.Value, CultureInfo.InvariantCulture));
                case JsonToken.String:
                    // The leading '#' is optional; all leading '#' signs are removed.
                    var text = ((String)reader.Value).Trim().TrimStart('#');
                    if (text.Length == 0)
                    {
                        return BitmapColor.Invalid;
                    }

                    if ((text.Length == 6 || text.Length == 8) && UInt32.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
                    {
                        // Six digits get alpha FF, so "#3366CC" gives 0xFF3366CC. Eight digits
                        // keep their own alpha, so "00000000" gives an invalid colour and
                        // "00FF0000" gives opaque red.
                        return new BitmapColor(text.Length == 6 ? 0xFF000000 | argb : argb);
                    }

                    throw new JsonSerializationException($"Invalid colour '{reader.Value}'");
                default:
                    throw new JsonSerializationException($"Unexpected token {reader.TokenType} for a colour");
            }
        }
    }
}
