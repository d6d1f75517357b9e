/*
 * Turns layout pages into server-side models. An encoder page becomes a container holding one
 * EncoderControl wrapper for each page control. A wheel page exposes its template name plus rotate
 * and press action lists read from its parameter map. Missing parameters fall back to
 * ActionString.NoAction, so both lists always hold at least one entry.
 */
namespace EvteFen
{
    using System.Linq;

    using EvteFen.Devices.Zalbevan7Devices;

    public partial class ZalbevanWebSocketServer
    {
        private partial class EncoderPageModel : ControlContainer<EncoderControl>
        {
            public EncoderPageModel(ProfileLayoutPage7 page)
                : base(page, page.Controls.Select(control => new EncoderControl(control)))
            {
            }

            /// <summary>
            /// Prefixes the name with one of two resource strings, chosen by alternate.
            /// </summary>
            public static string GetEncoderPageName10(string name, bool alternate)
            {
                if (!alternate)
                {
                    return StringResources.Lookup(40246) + name;
                }

                return StringResources.Lookup(40430) + name;
            }
        }

        private class WheelPageModel : LayoutItemBase
        {
            private readonly string templateName;
            private readonly string[] rotateActions;
            private readonly string[] pressActions;

            public string TemplateName => this.templateName;

            public string[] RotateActions => this.rotateActions;

            public string[] PressActions => this.pressActions;

            public WheelPageModel(ProfileLayoutWheelPage page)
                : base(page)
            {
                this.templateName = page.TemplateName;

                // Rotation takes exactly one action, wrapped in a one-element array.
                this.rotateActions = new string[]
                {
                    page.Parameters.TryGetValue(StringResources.Lookup(40367), out var rotateAction) ? rotateAction : ActionString.NoAction,
                };

                if (page.Parameters.TryGetValue(StringResources.Lookup(40015), out var pressAction))
                {
                    var separators = new char[]
                    {
                        (char)EmbeddedData.GetIntValue(52),
                        (char)EmbeddedData.GetIntValue(136),
                    };
                    // The press parameter may join several actions with either separator
                    // character, and each piece becomes its own entry.
                    this.pressActions = pressAction.Split(separators);
                }
                else
                {
                    this.pressActions = new string[] { ActionString.NoAction };
                }
            }
        }
    }
}
