/*
 * Captures a wheel tool's template name, display name, group, configurability and demo image as
 * plain values. When a plugin name is given, it is combined with the template name.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    using EvteFen;

    public class WheelToolTemplate
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string GroupName { get; set; }

        public bool IsConfigurable { get; set; }

        public string Image { get; set; }

        public WheelToolTemplate(
          WheelTool wheelTool,
          string pluginName,
          INativeApi nativeApi,
          Plugin plugin)
        {
            this.Name = string.IsNullOrEmpty(pluginName) ? wheelTool.TemplateName : CombinedString.GetString(pluginName, wheelTool.TemplateName);
            this.DisplayName = wheelTool.TemplateDisplayName;
            this.IsConfigurable = wheelTool.IsConfigurable;
            this.GroupName = wheelTool.TemplateGroupName;
            // The demo image is disposed right after encoding, and only its Base64 text is kept.
            using (BitmapImage demoImage = wheelTool.GetDemoImage(nativeApi, plugin))
                this.Image = demoImage.ToBase64String();
        }
    }
}
