/*
 * Captures a wheel tool's template name, display and group names, configurability, and a base64
 * copy of its demo image.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    using System;

    public class WheelToolTemplate
    {
        public String Name
        {
            get;
            set;
        }

        public String DisplayName
        {
            get;
            set;
        }

        public String GroupName
        {
            get;
            set;
        }

        public Boolean IsConfigurable
        {
            get;
            set;
        }

        public String Image
        {
            get;
            set;
        }

        public WheelToolTemplate(WheelTool wheelTool, String pluginName, INativeApi nativeApi, Plugin plugin)
        {
            // With a plugin name, the template name is combined with it through CombinedString;
            // otherwise the tool's own template name is used.
            this.Name = String.IsNullOrEmpty(pluginName) ? wheelTool.TemplateName : CombinedString.GetString(pluginName, wheelTool.TemplateName);
            this.DisplayName = wheelTool.TemplateDisplayName;
            this.GroupName = wheelTool.TemplateGroupName;
            this.IsConfigurable = wheelTool.IsConfigurable;
            // The demo image is disposed once it has been converted to a base64 string.
            using (var image = wheelTool.GetDemoImage(nativeApi, plugin))
            {
                this.Image = image.ToBase64String();
            }
        }
    }
}
