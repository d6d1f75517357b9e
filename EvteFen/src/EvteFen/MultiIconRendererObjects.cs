/*
 * Data shapes for multi-icon rendering. A descriptor names an action with its parameters, size,
 * active state, an icon template and optional customizations. The customization colors go through
 * BitmapColorConverter when serialized with JSON.
 */
using Newtonsoft.Json;

namespace EvteFen
{
    internal class ActionIconDescriptor
    {
        public int ActionId { get; set; }
        public bool IsActive { get; set; }
        public string ActionName { get; set; }
        public System.Collections.Generic.Dictionary<string, string> ActionParameters { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public ActionIcon ActionIconTemplate { get; set; }
        public ActionIconCustomization ActionIconCustomizations { get; set; }

        public ActionIconDescriptor() { }

        /// <summary>
        /// Copies field by field; ActionParameters, the template icon and the customizations are
        /// references, so the copy shares those objects with the source.
        /// </summary>
        public ActionIconDescriptor(ActionIconDescriptor template) 
        {
            ActionId = template.ActionId;
            IsActive = template.IsActive;
            ActionName = template.ActionName;
            ActionParameters = template.ActionParameters;
            Width = template.Width;
            Height = template.Height;
            ActionIconTemplate = template.ActionIconTemplate;
            ActionIconCustomizations = template.ActionIconCustomizations;
        }
    }

    internal class ActionIconCustomization
    {
        [JsonConverter(typeof(BitmapColorConverter))]
        public BitmapColor BackgroundColor { get; set; }
        /// <summary>
        /// Image and Text use null to mean not set, while the colors are instead checked with
        /// IsValid when ApplyCustomizations applies them.
        /// </summary>
        public byte[] Image { get; set; }
        [JsonConverter(typeof(BitmapColorConverter))]
        public BitmapColor ImageColor { get; set; }
        public string Text { get; set; }
        [JsonConverter(typeof(BitmapColorConverter))]
        public BitmapColor TextColor { get; set; }
    }
}
