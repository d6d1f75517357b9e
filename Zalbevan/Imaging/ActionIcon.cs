/*
 * Models an action icon that the user designs, with its JSON form and its rendering. An ActionIcon
 * holds a background colour, a type and an ordered list of parts; each part is a text or an image
 * in an area given as fractions of the icon. Factories build a starting layout for each type.
 * Setters act either on the first part of a kind, adding one when it is missing, or on every part
 * of that kind. CreateModifiedCopy copies every part and merges chosen features from another icon.
 * ActionIconItemConverter writes and reads each part with an "itemType" tag, TryParse normalizes
 * what it reads, and ActionIconBuilder paints the visible parts in list order over the background.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Zalbevan;

    /// <summary>
    /// The kinds of icon templates.
    /// </summary>
    public enum ActionIconType
    {
        /// <summary>
        /// Create adds no parts for Custom or ActionIconIsAnimated, because the switch there has no
        /// case for either.
        /// </summary>
        Custom = 0,
        Text = 1,
        Image = 2,
        ImageAndText = 3,
        ActionImage = 4,
        ActionText = 5,
        Animation = 6,
        ActionIconIsAnimated = 7,
    }

    /// <summary>
    /// The parts of an icon a user change may touch.
    /// </summary>
    [Flags]
    public enum ActionIconModifiableFeatures
    {
        /// <summary>
        /// The values are separate bits, so they combine, and All is 31; CreateModifiedCopy tests
        /// each bit on its own, and None takes nothing from the other icon.
        /// </summary>
        None = 0,
        Text = 1,
        Image = 2,
        TextColor = 4,
        ImageColor = 8,
        BackgroundColor = 16,
        All = Text | Image | TextColor | ImageColor | BackgroundColor,
    }

    /// <summary>
    /// A part of an icon, placed in an area given as fractions (0..1) of the icon's size.
    /// </summary>
    [JsonConverter(typeof(ActionIconItemConverter))]
    public abstract class ActionIconItem
    {
        /// <summary>
        /// A hidden part stays in Items and in the JSON, but the builder, HasImage and HasText skip
        /// it.
        /// </summary>
        public Boolean IsVisible { get; set; } = true;

        public Single X { get; set; }

        public Single Y { get; set; }

        /// <summary>
        /// By default a part covers the whole icon: X and Y are 0, and Width and Height are 1.
        /// </summary>
        public Single Width { get; set; } = 1;

        public Single Height { get; set; } = 1;

        public void MakeFullScreen()
        {
            this.X = 0;
            this.Y = 0;
            this.Width = 1;
            this.Height = 1;
        }

        internal void Normalize()
        {
            // The origin is clamped first, then the size is limited so the area ends at the edge:
            // X 0.8 with Width 0.5 becomes Width 0.2, and a negative size becomes 0.
            this.X = Math.Clamp(this.X, 0, 1);
            this.Y = Math.Clamp(this.Y, 0, 1);
            this.Width = Math.Clamp(this.Width, 0, 1 - this.X);
            this.Height = Math.Clamp(this.Height, 0, 1 - this.Y);
        }

        internal abstract ActionIconItem Copy();
    }

    public class ActionIconTextItem : ActionIconItem
    {
        public String Text { get; set; }

        /// <summary>
        /// The text before it was translated (the action's own display name).
        /// </summary>
        public String OriginalText { get; set; }

        public BitmapColor TextColor { get; set; } = BitmapColor.White;

        /// <summary>
        /// The font size as a fraction of the icon's height; 0 chooses one.
        /// </summary>
        public Single FontSize { get; set; }

        /// <summary>
        /// MemberwiseClone is shallow, but every field here is a string, a number or a colour
        /// value.
        /// </summary>
        internal override ActionIconItem Copy() => (ActionIconItem)this.MemberwiseClone();
    }

    public class ActionIconImageItem : ActionIconItem
    {
        /// <summary>
        /// The image's encoded bytes (PNG, JPEG ... or SVG).
        /// </summary>
        public Byte[] Image { get; set; }

        /// <summary>
        /// The colour an SVG image is drawn in; invalid keeps its own colours.
        /// </summary>
        public BitmapColor ImageColor { get; set; } = BitmapColor.Invalid;

        /// <summary>
        /// The shallow clone shares the Image byte array with the original, so changing those bytes
        /// in place affects both icons.
        /// </summary>
        internal override ActionIconItem Copy() => (ActionIconItem)this.MemberwiseClone();
    }

    /// <summary>
    /// An icon of an action as the user designs it: a background colour and text and image parts.
    /// It is kept as JSON (in profiles and plugin packages) and drawn by ActionIconBuilder.
    /// </summary>
    public class ActionIcon
    {
        [JsonConverter(typeof(BitmapColorConverter))]
        public BitmapColor BackgroundColor { get; set; } = BitmapColor.Black;

        public ActionIconType Type { get; set; }

        /// <summary>
        /// List order is drawing order: the builder paints parts one after another, so a later part
        /// covers an earlier one.
        /// </summary>
        public List<ActionIconItem> Items { get; set; } = new List<ActionIconItem>();

        public static ActionIcon Create(ActionIconType type)
        {
            var icon = new ActionIcon { Type = type };
            switch (type)
            {
                case ActionIconType.Text:
                case ActionIconType.ActionText:
                    icon.Items.Add(new ActionIconTextItem());
                    break;
                case ActionIconType.Image:
                case ActionIconType.ActionImage:
                case ActionIconType.Animation:
                    icon.Items.Add(new ActionIconImageItem());
                    break;
                case ActionIconType.ImageAndText:
                    // The image fills the top 70 % and the text the bottom 30 %: on an 80 px icon,
                    // the image covers rows 0 to 56 and the text rows 56 to 80.
                    icon.Items.Add(new ActionIconImageItem { Height = 0.7f });
                    icon.Items.Add(new ActionIconTextItem { Y = 0.7f, Height = 0.3f });
                    break;
            }

            return icon;
        }

        /// <summary>
        /// An icon for an action with an image, a text, or both: the template's layout (its parts
        /// for what the action lacks hidden), or the plain layout of that kind.
        /// </summary>
        public static ActionIcon Create(ActionIcon template, Boolean hasImage, Boolean hasText)
        {
            if (template == null)
            {
                // The chain picks ImageAndText, Image or Text, or Custom with no parts when the
                // action has neither.
                return ActionIcon.Create(hasImage && hasText ? ActionIconType.ImageAndText : hasImage ? ActionIconType.Image : hasText ? ActionIconType.Text : ActionIconType.Custom);
            }

            // The template is copied first, so hiding parts never changes the template itself.
            var icon = template.CreateModifiedCopy(null, ActionIconModifiableFeatures.None);
            if (!hasImage)
            {
                icon.HideAllImageItems();
            }

            if (!hasText)
            {
                icon.HideAllTextItems();
            }

            return icon;
        }

        /// <summary>
        /// A text icon: the text in its colour on the background colour.
        /// </summary>
        public static ActionIcon Create(String text, BitmapColor textColor, BitmapColor backgroundColor)
        {
            var icon = ActionIcon.Create(ActionIconType.Text);
            // A Text icon already has one text part, so SetText fills that part, and SetTextColor
            // then colours every text part.
            icon.SetText(text);
            icon.SetTextColor(textColor);
            // An invalid background colour leaves the default black in place.
            if (backgroundColor.IsValid())
            {
                icon.BackgroundColor = backgroundColor;
            }

            return icon;
        }

        public static Boolean TryParse(String json, out ActionIcon icon)
        {
            icon = null;
            // Null or blank input returns false without logging.
            if (String.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                icon = JsonConvert.DeserializeObject<ActionIcon>(json);
                // A JSON "null" document deserializes to null and returns false. Otherwise
                // Normalize removes the null parts that the converter returns and clamps every
                // area.
                icon?.Normalize();
                return icon != null;
            }
            catch (JsonException ex)
            {
                Tracer.Warning(ex, "Action icon cannot be read");
                icon = null;
                return false;
            }
        }

        public static Boolean TryReadFromFile(String filePath, ref ActionIcon icon)
        {
            // When the file is missing or cannot be parsed, the ref argument keeps the caller's
            // previous icon; errors from reading the file itself propagate.
            if (!File.Exists(filePath) || !ActionIcon.TryParse(File.ReadAllText(filePath), out var read))
            {
                return false;
            }

            icon = read;
            return true;
        }

        public Boolean SerializeAnyObjectToFile(String filePath)
        {
            try
            {
                // Parts are written through ActionIconItemConverter. Only I/O and access errors
                // are turned into false, and any other exception propagates.
                File.WriteAllText(filePath, JsonConvert.SerializeObject(this, Formatting.Indented));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Tracer.Warning(ex, $"Action icon cannot be written to '{filePath}'");
                return false;
            }
        }

        public Boolean HasImage() => this.Items.OfType<ActionIconImageItem>().Any(i => i.IsVisible);

        public Boolean HasText() => this.Items.OfType<ActionIconTextItem>().Any(i => i.IsVisible);

        /// <summary>
        /// OfType returns an IEnumerable, which has no ForEach, so the parts are first copied into
        /// a list.
        /// </summary>
        public void HideAllImageItems() => this.Items.OfType<ActionIconImageItem>().ToList().ForEach(i => i.IsVisible = false);

        public void HideAllTextItems() => this.Items.OfType<ActionIconTextItem>().ToList().ForEach(i => i.IsVisible = false);

        public void MakeAllImageItemsFullScreen() => this.Items.OfType<ActionIconImageItem>().ToList().ForEach(i => i.MakeFullScreen());

        public void MakeAllTextItemsFullScreen() => this.Items.OfType<ActionIconTextItem>().ToList().ForEach(i => i.MakeFullScreen());

        /// <summary>
        /// Drops empty parts and keeps every area inside the icon.
        /// </summary>
        public void Normalize()
        {
            // A null list, such as "items": null in JSON, is replaced by an empty one, and null
            // entries are removed before each part is clamped.
            this.Items = (this.Items ?? new List<ActionIconItem>()).Where(i => i != null).ToList();
            this.Items.ForEach(i => i.Normalize());
            if (!this.BackgroundColor.IsValid())
            {
                this.BackgroundColor = BitmapColor.Black;
            }
        }

        /// <summary>
        /// Sets the image of the first image part (adding one when there is none).
        /// </summary>
        public void SetImage(BitmapImage image) => this.GetOrAdd<ActionIconImageItem>().Image = image?.ToArray();

        /// <summary>
        /// Sets the encoded image bytes of the first image part.
        /// </summary>
        public void SetImage(Byte[] imageData) => this.GetOrAdd<ActionIconImageItem>().Image = imageData;

        /// <summary>
        /// Unlike SetImage, which sets only the first image part, this sets the colour on every
        /// image part; with no image parts it does nothing.
        /// </summary>
        public void SetImageColor(BitmapColor color) => this.Items.OfType<ActionIconImageItem>().ToList().ForEach(i => i.ImageColor = color);

        public void SetText(String text) => this.GetOrAdd<ActionIconTextItem>().Text = text;

        public void SetTextColor(BitmapColor color) => this.Items.OfType<ActionIconTextItem>().ToList().ForEach(i => i.TextColor = color);

        public void SetOriginalText(String originalText)
        {
            // Only the first text part is changed, and when there is none nothing is added, unlike
            // SetText.
            if (this.Items.OfType<ActionIconTextItem>().FirstOrDefault() is { } item)
            {
                item.OriginalText = originalText;
            }
        }

        public Boolean TryGetOriginalText(out String originalText)
        {
            // With no text part, originalText is null and the method returns false.
            originalText = this.Items.OfType<ActionIconTextItem>().FirstOrDefault()?.OriginalText;
            return !String.IsNullOrEmpty(originalText);
        }

        public Boolean TryGetImageItem(ref ActionIconImageItem imageItem)
        {
            // Uses ref rather than out, so when there is no image part the caller's variable is
            // left unchanged.
            var item = this.Items.OfType<ActionIconImageItem>().FirstOrDefault();
            if (item == null)
            {
                return false;
            }

            imageItem = item;
            return true;
        }

        public Boolean TryGetTextItem(out ActionIconTextItem textItem)
        {
            textItem = this.Items.OfType<ActionIconTextItem>().FirstOrDefault();
            return textItem != null;
        }

        /// <summary>
        /// A copy of this icon with the chosen features taken from another icon.
        /// </summary>
        public ActionIcon CreateModifiedCopy(ActionIcon changes, ActionIconModifiableFeatures features)
        {
            // Type and background are carried over, and each part is copied through Copy, so the
            // two part lists are independent; with null changes this is a plain copy.
            var copy = new ActionIcon { Type = this.Type, BackgroundColor = this.BackgroundColor, Items = this.Items.Select(i => i.Copy()).ToList() };
            if (changes == null)
            {
                return copy;
            }

            if (features.HasFlag(ActionIconModifiableFeatures.BackgroundColor))
            {
                copy.BackgroundColor = changes.BackgroundColor;
            }

            // Text and text colour come from the first text part of changes. The text goes into
            // the copy's first text part, which is added if missing, while the colour goes to
            // every text part.
            if (features.HasFlag(ActionIconModifiableFeatures.Text) && changes.TryGetTextItem(out var text))
            {
                copy.SetText(text.Text);
            }

            if (features.HasFlag(ActionIconModifiableFeatures.TextColor) && changes.TryGetTextItem(out var textColor))
            {
                copy.SetTextColor(textColor.TextColor);
            }

            ActionIconImageItem image = null;
            // With the Image flag set and no image part in changes, image stays null, and the
            // ImageColor check below looks the part up again.
            if (features.HasFlag(ActionIconModifiableFeatures.Image) && changes.TryGetImageItem(ref image))
            {
                // The byte array is assigned, not duplicated, so the copy and changes share it.
                copy.GetOrAdd<ActionIconImageItem>().Image = image.Image;
            }

            if (features.HasFlag(ActionIconModifiableFeatures.ImageColor) && changes.TryGetImageItem(ref image))
            {
                copy.SetImageColor(image.ImageColor);
            }

            return copy;
        }

        private T GetOrAdd<T>() where T : ActionIconItem, new()
        {
            // OfType also matches subclasses of T. A new part is appended at the end, so it is
            // drawn on top of the others.
            var item = this.Items.OfType<T>().FirstOrDefault();
            if (item == null)
            {
                item = new T();
                this.Items.Add(item);
            }

            return item;
        }
    }

    /// <summary>
    /// Icon parts in JSON carry their kind ("itemType": "text" or "image").
    /// </summary>
    public class ActionIconItemConverter : JsonConverter<ActionIconItem>
    {
        public override void WriteJson(JsonWriter writer, ActionIconItem value, JsonSerializer serializer)
        {
            // Every part writes its shared fields; any part that is not a text part is tagged
            // "image".
            var json = new JObject
            {
                ["itemType"] = value is ActionIconTextItem ? "text" : "image",
                ["isVisible"] = value.IsVisible,
                ["x"] = value.X,
                ["y"] = value.Y,
                ["width"] = value.Width,
                ["height"] = value.Height,
            };
            switch (value)
            {
                case ActionIconTextItem text:
                    json["text"] = text.Text;
                    json["originalText"] = text.OriginalText;
                    // A colour is stored as its ARGB number, and an invalid colour as null.
                    // Reading null gives the default, so an invalid text colour comes back as
                    // white.
                    json["textColor"] = text.TextColor.IsValid() ? new JValue(text.TextColor.ARGB) : JValue.CreateNull();
                    json["fontSize"] = text.FontSize;
                    break;
                case ActionIconImageItem image:
                    // Image bytes are stored as base64, and a missing image as null.
                    json["image"] = image.Image == null ? null : Convert.ToBase64String(image.Image);
                    json["imageColor"] = image.ImageColor.IsValid() ? new JValue(image.ImageColor.ARGB) : JValue.CreateNull();
                    break;
            }

            json.WriteTo(writer);
        }

        public override ActionIconItem ReadJson(JsonReader reader, Type objectType, ActionIconItem existingValue, Boolean hasExistingValue, JsonSerializer serializer)
        {
            // A null part returns null; ActionIcon.Normalize removes it from the list afterwards.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            // Names are matched ignoring case. A missing itemType gives a null kind and falls
            // through to the exception below.
            var kind = (String)json.GetValue("itemType", StringComparison.OrdinalIgnoreCase);
            ActionIconItem item;
            if (String.Equals(kind, "text", StringComparison.OrdinalIgnoreCase))
            {
                item = new ActionIconTextItem
                {
                    Text = (String)json.GetValue("text", StringComparison.OrdinalIgnoreCase),
                    OriginalText = (String)json.GetValue("originalText", StringComparison.OrdinalIgnoreCase),
                    TextColor = ActionIconItemConverter.ReadColor(json, "textColor", BitmapColor.White),
                    FontSize = (Single?)json.GetValue("fontSize", StringComparison.OrdinalIgnoreCase) ?? 0,
                };
            }
            else if (String.Equals(kind, "image", StringComparison.OrdinalIgnoreCase))
            {
                var image = (String)json.GetValue("image", StringComparison.OrdinalIgnoreCase);
                item = new ActionIconImageItem
                {
                    Image = String.IsNullOrEmpty(image) ? null : Convert.FromBase64String(image),
                    ImageColor = ActionIconItemConverter.ReadColor(json, "imageColor", BitmapColor.Invalid),
                };
            }
            else
            {
                // JsonSerializationException is a JsonException, so TryParse rejects the whole
                // icon when any part has an unknown tag.
                throw new JsonSerializationException($"Unknown icon item type '{kind}'");
            }

            // Missing fields default to a visible part covering the whole icon, the same as a new
            // part.
            item.IsVisible = (Boolean?)json.GetValue("isVisible", StringComparison.OrdinalIgnoreCase) ?? true;
            item.X = (Single?)json.GetValue("x", StringComparison.OrdinalIgnoreCase) ?? 0;
            item.Y = (Single?)json.GetValue("y", StringComparison.OrdinalIgnoreCase) ?? 0;
            item.Width = (Single?)json.GetValue("width", StringComparison.OrdinalIgnoreCase) ?? 1;
            item.Height = (Single?)json.GetValue("height", StringComparison.OrdinalIgnoreCase) ?? 1;
            return item;
        }

        private static BitmapColor ReadColor(JObject json, String name, BitmapColor defaultColor)
        {
            var token = json.GetValue(name, StringComparison.OrdinalIgnoreCase);
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultColor;
            }

            using var reader = token.CreateReader();
            // Read moves the new reader onto the value token before BitmapColorConverter reads it.
            reader.Read();
            return new BitmapColorConverter().ReadJson(reader, typeof(BitmapColor), defaultColor, true, JsonSerializer.CreateDefault());
        }
    }

    /// <summary>
    /// Draws an action icon: its background, then its visible parts in their areas.
    /// </summary>
    public static class ActionIconBuilder
    {
        /// <summary>
        /// The size's width is used for both sides, so the result is square.
        /// </summary>
        public static BitmapImage CreateImage(PluginImageSize imageSize, ActionIcon icon, ActionImageBuilderFlags flags) => ActionIconBuilder.CreateImage(imageSize.GetWidth(), imageSize.GetWidth(), icon, flags);

        public static BitmapImage CreateImage(Int32 width, Int32 height, ActionIcon icon, ActionImageBuilderFlags flags)
        {
            icon.CheckNullArgument(nameof(icon));
            using var builder = new BitmapBuilder(width, height);
            // IgnoreBackgroundValue, also named Transparent, clears to transparent instead of the
            // icon's background colour.
            builder.Clear((flags & ActionImageBuilderFlags.IgnoreBackgroundValue) != 0 ? BitmapColor.Transparent : icon.BackgroundColor);
            // NoIconItemsVisible, also named NoIcon, leaves only the background.
            if ((flags & ActionImageBuilderFlags.NoIconItemsVisible) == 0)
            {
                foreach (var item in icon.Items.Where(i => i.IsVisible))
                {
                    // Fractions become pixels: X 0.25 on an 80 px icon gives left 20.
                    var left = (Int32)Math.Round(item.X * width);
                    var top = (Int32)Math.Round(item.Y * height);
                    var itemWidth = (Int32)Math.Round(item.Width * width);
                    var itemHeight = (Int32)Math.Round(item.Height * height);
                    switch (item)
                    {
                        // An image part is drawn only when its bytes decode; otherwise it is
                        // skipped silently.
                        case ActionIconImageItem image when image.Image != null && BitmapImage.TryCreateFromArray(image.Image, out var bitmap):
                            ActionIconBuilder.DrawImage(builder, bitmap, image.ImageColor, left, top, itemWidth, itemHeight);
                            break;
                        case ActionIconTextItem text:
                            // A set font size is a fraction of the whole icon's height. Otherwise
                            // half the part's height is used, capped at a fifth of the width and
                            // at least 8: a 24 px part on an 80 px icon gives min(12, 16) = 12.
                            var fontSize = text.FontSize > 0 ? (Int32)Math.Round(text.FontSize * height) : Math.Max(8, Math.Min(itemHeight / 2, width / 5));
                            builder.DrawText(text.Text, left, top, itemWidth, itemHeight, text.TextColor, fontSize);
                            break;
                    }
                }
            }

            return builder.ToImage();
        }

        private static void DrawImage(BitmapBuilder builder, BitmapImage image, BitmapColor color, Int32 left, Int32 top, Int32 width, Int32 height)
        {
            // A part with zero area is skipped.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // A uniform scale fits the image inside the area without stretching: 100x50 into 60x60
            // gives 0.6, that is 60x30. Max(1, ...) avoids division by zero for an empty image.
            var scale = Math.Min((Single)width / Math.Max(1, image.Width), (Single)height / Math.Max(1, image.Height));
            var drawWidth = Math.Max(1, (Int32)Math.Round(image.Width * scale));
            var drawHeight = Math.Max(1, (Int32)Math.Round(image.Height * scale));
            // A vector image is rendered at the target size in the given colour. A raster image is
            // rebuilt from its bytes and that new image is resized, not the one passed in.
            var drawn = image.IsVectorImage ? image.VectorToBitmap(drawWidth, drawHeight, color) : image;
            if (!image.IsVectorImage)
            {
                drawn = BitmapImage.FromArray(image.ToArray());
                drawn.Resize(drawWidth, drawHeight);
            }

            // The image is centred in its area; with an odd leftover, integer division puts the
            // extra pixel on the right or bottom.
            builder.DrawImage(drawn, left + ((width - drawWidth) / 2), top + ((height - drawHeight) / 2));
        }
    }
}
