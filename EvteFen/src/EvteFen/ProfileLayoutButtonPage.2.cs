/*
 * Button page built on ProfileLayoutPage. The dynamic-page constructor also assigns the chosen
 * button a dynamicbutton action that points to that page.
 */
namespace EvteFen
{
	using System;

	public class ProfileLayoutButtonPage : ProfileLayoutPage<ProfileLayoutButton>
	{
		#region Public Constructors

		public ProfileLayoutButtonPage()
		{
		}

		public ProfileLayoutButtonPage(Int32 controlCount, String displayName) : base(controlCount, displayName) { }

		public ProfileLayoutButtonPage(Int32 controlCount, String displayName, String dynamicPageName, String dynamicPagePluginName, Int32 pageButtonIndex) : base(controlCount, displayName, dynamicPageName, dynamicPagePluginName)
		{
			// An index that is negative or not below controlCount skips the assignment rather than
			// indexing Controls.
			if (pageButtonIndex >= 0 && pageButtonIndex < controlCount)
			{
				this.Controls[pageButtonIndex].PressAction = ActionString.ToString("dynamicbutton", PluginDynamicButtonPage.MakeActionParameter(dynamicPageName, dynamicPagePluginName));
			}
		}
		#endregion
	}

}
