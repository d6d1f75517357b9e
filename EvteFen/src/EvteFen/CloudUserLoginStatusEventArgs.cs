/*
 * Event data carrying the CloudUserInfo for a cloud user's login status change.
 */
namespace EvteFen
{
    using System;

    public class CloudUserLoginStatusEventArgs : EventArgs
    {
        public CloudUserInfo UserInfo { get; }

        public CloudUserLoginStatusEventArgs(CloudUserInfo userInfo) => this.UserInfo = userInfo;
    }
}
