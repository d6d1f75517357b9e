/*
 * Tracks whether a user is signed in and publishes each change through StatusChanged. Login and
 * Logout take one of two paths. When the DisableLTSM setting is on, they set a fixed "Admin" user,
 * or clear it, on a long-running background task. Otherwise they only raise internal request
 * events for other code to act on. SetUser and ResetUser are the internal entry points that store
 * the new state and raise StatusChanged.
 */
#nullable disable
namespace EvteFen
{
    using System;
    using System.Threading.Tasks;

    public class UserAccountManager : EvteFenManagerBase
    {
        private readonly Boolean Disabled;

        public Boolean IsLoggedIn { get; private set; }
        public String UserId { get; private set; }
        public String UserDisplayName { get; private set; }

        public event EventHandler<UserAccountStatusChangedEventArgs> StatusChanged;

        internal event EventHandler<EventArgs> LoginRequested;
        internal event EventHandler<EventArgs> LogoutRequested;

        public UserAccountManager(EvteFen evteFen)
            : base(evteFen)
        {
            // The setting is read once, at construction, so a later change has no effect on an
            // existing instance.
            this.Disabled = ZalbevanSettings.Instance.Get("DisableLTSM", false, "3.0.0");
        }

        public void Login()
        {
            if (this.Disabled)
            {
                // StatusChanged is raised from this background task, so handlers may run on a
                // thread other than the caller's.
                Helpers.StartNewTask(() => this.SetUser("Admin", "Admin"), TaskCreationOptions.LongRunning);
                return;
            }

            // If nothing subscribes, this does nothing and the login state stays as it was.
            this.LoginRequested?.Invoke(this, EventArgs.Empty);
        }

        public void Logout()
        {
            if (this.Disabled)
            {
                Helpers.StartNewTask(this.ResetUser, TaskCreationOptions.LongRunning);
                return;
            }

            this.LogoutRequested?.Invoke(this, EventArgs.Empty);
        }

        internal void SetUser(string userId, string userDisplayName)
            => this.SetUserAccount(true, userId, userDisplayName);

        internal void ResetUser()
            => this.SetUserAccount(false, null, null);

        private void SetUserAccount(bool isLoggedIn, string userId, string userDisplayName)
        {
            this.IsLoggedIn = isLoggedIn;
            // While logged in, a null id becomes "", so SetUser(null, "Bob") gives UserId "".
            // While logged out, both strings are null.
            this.UserId = isLoggedIn ? (userId ?? "") : null;
            this.UserDisplayName = isLoggedIn ? (userDisplayName ?? "") : null;

            this.StatusChanged?.Invoke(this, new UserAccountStatusChangedEventArgs(this.IsLoggedIn, this.UserId, this.UserDisplayName));
        }
    }
}
