namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    /// <summary>
    /// An SVG image as a document, to recolor it before it is sent as text (Base64 of the SVG).
    /// </summary>
    public class VectorImage
    {
        private static readonly Regex StyleColor = new Regex(@"(?<name>fill|stroke)\s*:\s*(?<value>[^;""]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private XDocument _document;

        /// <summary>
        /// False when the image is not an SVG image or cannot be read.
        /// </summary>
        public Boolean Load(BitmapImage image)
        {
            if (image == null || !image.IsVectorImage)
            {
                return false;
            }

            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(image.ToBase64String()), false);
                this._document = XDocument.Load(stream);
                return this._document.Root != null;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "VectorImage: cannot read the SVG image");
                this._document = null;
                return false;
            }
        }

        /// <summary>
        /// Every fill and stroke that paints (not "none", not a gradient) gets the color; shapes
        /// without a fill of their own take it from the root.
        /// </summary>
        public void ReplaceForegroundColor(BitmapColor color)
        {
            if (this._document?.Root == null)
            {
                return;
            }

            var hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            foreach (var element in this._document.Root.DescendantsAndSelf())
            {
                foreach (var attribute in element.Attributes().Where(a => a.Name.LocalName is "fill" or "stroke" or "color").ToList())
                {
                    if (IsPaint(attribute.Value))
                    {
                        attribute.Value = hex;
                    }
                }

                var style = element.Attribute("style");
                if (style != null)
                {
                    style.Value = StyleColor.Replace(style.Value, m => IsPaint(m.Groups["value"].Value) ? $"{m.Groups["name"].Value}:{hex}" : m.Value);
                }
            }

            this._document.Root.SetAttributeValue("fill", this._document.Root.Attribute("fill")?.Value ?? hex);
        }

        public String ToBase64String()
            => this._document == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(this._document.ToString(SaveOptions.DisableFormatting)));

        private static Boolean IsPaint(String value)
        {
            value = value?.Trim() ?? "";
            return value.Length > 0
                && !value.Equals("none", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("transparent", StringComparison.OrdinalIgnoreCase)
                && !value.StartsWith("url(", StringComparison.OrdinalIgnoreCase);
        }
    }
}
