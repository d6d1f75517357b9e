/*
 * Event data that copies a profile's device type, application name and profile name out of an
 * ApplicationProfileInfo, and adds a list of action names; the partial
 * ConfigurationWindowMessageHandler declaration here adds no members.
 */
namespace EvteFen
{
    using System.Collections.Generic;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
    }

    public class ProfileActionImagesChangedEventArgs : System.EventArgs
    {
        /// <summary>
        /// The list reference is stored as given, so later changes the caller makes to it show
        /// through ActionNames.
        /// </summary>
        public ProfileActionImagesChangedEventArgs(ApplicationProfileInfo applicationProfileInfo, List<string> actionNames)
        {
            this.DeviceType = applicationProfileInfo.DeviceType;
            this.ApplicationName = applicationProfileInfo.ApplicationName;
            this.ProfileName = applicationProfileInfo.Name;
            this.ActionNames = actionNames;
        }

        public DeviceType DeviceType { get; }
        public string ApplicationName { get; }
        public string ProfileName { get; }
        public List<string> ActionNames { get; }
    }
}
