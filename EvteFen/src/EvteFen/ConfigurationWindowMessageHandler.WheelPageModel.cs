/*
 * Builds page models for encoder and wheel pages of a device profile layout, nested as private
 * classes of the configuration window's message handler. EncoderPageModel wraps each control of a
 * layout page in an EncoderControl, which carries over only the control's rotate action; its other
 * constructors create a page from an index, or from a name and an index. WheelPageModel takes its
 * template name from the page and reads its rotate and press actions from the page's parameter
 * dictionary, falling back to ActionString.NoAction when a key is absent.
 */
namespace EvteFen
{
    using System;
    using System.Linq;

    using global::Zalbevan;
    using EvteFen.Devices.Zalbevan7Devices;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        private partial class EncoderControl : ButtonControl
        {
            /// <summary>
            /// The layout control's numeric id is cast directly to DeviceControlCode, so both must
            /// use the same numbering.
            /// </summary>
            public EncoderControl(ProfileLayoutControl7 control)
                : base((DeviceControlCode)control.ControlId, null, null)
            {
                this.rotateAction = control.RotateAction;
                // fnRotateAction is set to null, so only the plain rotate action comes from the
                // layout control.
                this.fnRotateAction = null;
            }
        }

        private class EncoderPageModel : ControlContainer<EncoderControl>
        {
            public EncoderPageModel(ProfileLayoutEncoderPage page)
                : base(page, page.Controls.Select(encoder => new EncoderControl(encoder)), true)
            {
            }

            public EncoderPageModel(int pageIndex)
                : base(pageIndex)
            {
            }

            public EncoderPageModel(string pageName, int pageIndex)
                : base(pageName, pageIndex)
            {
            }

            public EncoderPageModel(ProfileLayoutPage7 page)
                : base(page, page.Controls.Select(control => new EncoderControl(control)), true)
            {
            }

            /// <summary>
            /// Prepends one of two localized strings to the page name, chosen by isAlternative:
            /// resource 6782 when false and 6688 when true.
            /// </summary>
            public static string GetEncoderPageName10(string pageName, bool isAlternative)
            {
                if (!isAlternative)
                {
                    return StringResources.GetString(6782) + pageName;
                }

                return StringResources.GetString(6688) + pageName;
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
                // rotateActions always holds exactly one element, either the stored parameter
                // value or NoAction.
                this.rotateActions = new[]
                {
                    page.Parameters.TryGetValue(StringResources.GetString(6682), out var rotateAction) ? rotateAction : ActionString.NoAction,
                };

                // A stored value is split on two separator characters, giving one entry per
                // segment; empty segments are kept because Split gets no options. A missing key
                // gives a single NoAction entry.
                this.pressActions = page.Parameters.TryGetValue(StringResources.GetString(6679), out var pressAction)
                    ? pressAction.Split(new[] { (char)NumericConstants.azw(107), (char)NumericConstants.azw(143) })
                    : new[] { ActionString.NoAction };
            }
        }
    }
}
