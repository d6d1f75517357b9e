/*
 * Page of button controls built on ProfileLayoutPage. Its dynamic-page constructor can turn one
 * button into the one that opens that dynamic page.
 */
namespace EvteFen;

using System;

public partial class ProfileLayoutButtonPage : ProfileLayoutPage<ProfileLayoutButton>
{
    public ProfileLayoutButtonPage()
    {
    }

    public ProfileLayoutButtonPage(Int32 controlCount, String displayName)
        : base(controlCount, displayName)
    {
    }

    public ProfileLayoutButtonPage(Int32 controlCount, String displayName, String dynamicPageName, String dynamicPagePluginName, Int32 pageButtonIndex)
        : base(controlCount, displayName, dynamicPageName, dynamicPagePluginName)
    {
        // The index must lie in 0..controlCount-1. With 8 controls, index 7 is assigned and index
        // 8 or -1 assigns nothing.
        if (pageButtonIndex >= 0 && pageButtonIndex < controlCount)
        {
            this.Controls[pageButtonIndex].PressAction = ActionString.ToString("OpenDynamicButtonPage", 
                                                            PluginDynamicButtonPage.MakeActionParameter(dynamicPageName, dynamicPagePluginName));
        }
    }
}
