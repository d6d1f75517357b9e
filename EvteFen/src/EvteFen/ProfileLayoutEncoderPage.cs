/*
 * Page of encoder controls whose constructors only pass their values to ProfileLayoutPage; unlike
 * the button page, none assigns an action to open a dynamic page.
 */
namespace EvteFen;

using System;

public class ProfileLayoutEncoderPage : ProfileLayoutPage<ProfileLayoutEncoder>
{
    public ProfileLayoutEncoderPage()
    {
    }

    public ProfileLayoutEncoderPage(Int32 controlCount, String displayName)
        : base(controlCount, displayName)
    {
    }

    public ProfileLayoutEncoderPage(Int32 controlCount, String displayName, String dynamicPageName, String dynamicPagePluginName)
        : base(controlCount, displayName, dynamicPageName, dynamicPagePluginName)
    {
    }
}
