/*
 * Immutable snapshot of login state passed to StatusChanged handlers, holding the values the
 * manager stored just before raising the event.
 */
namespace EvteFen
{
    using System;

    public class UserAccountStatusChangedEventArgs : EventArgs
    {
        public Boolean IsLoggedIn { get; private set; }
        public String UserId { get; private set; }
        public String UserDisplayName { get; private set; }

        public UserAccountStatusChangedEventArgs(bool isLoggedIn, string userId, string userDisplayName)
        {
            this.IsLoggedIn = isLoggedIn;
            this.UserId = userId;
            this.UserDisplayName = userDisplayName;
        }
    }
}
