namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The images of these actions of the profile changed (sent to the configuration window as
    /// "profileActionImagesChanged").
    /// </summary>
    public class ProfileActionImagesChangedEventArgs : EventArgs
    {
        public ProfileActionImagesChangedEventArgs(ApplicationProfileInfo profileInfo, IReadOnlyList<String> actionNames)
        {
            this.ProfileInfo = profileInfo;
            this.ActionNames = actionNames;
        }

        public ApplicationProfileInfo ProfileInfo { get; }

        public IReadOnlyList<String> ActionNames { get; }
    }
}
