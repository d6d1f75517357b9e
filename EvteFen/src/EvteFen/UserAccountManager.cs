/*
 * Tracks the signed-in user's state and raises StatusChanged whenever that state is set or
 * cleared. Login and Logout either raise internal request events for other code to act on, or,
 * when the "ignore_producer_login" setting is on, update the state themselves via a long-running
 * task. Outcomes come back through SetUser or ResetUser, and both go through SetUserAccount, so
 * the properties and the event stay in step.
 */
namespace EvteFen
{
    using System;
    using System.Threading.Tasks;
    using EvteFen = global::Zalbevan.EvteFen;

    public class UserAccountManager : EvteFenManagerBase
    {
        /// <summary>
        /// Read once in the constructor, so a later change to the setting does not affect an
        /// existing instance.
        /// </summary>
        private readonly Boolean _ignoreProducerLogin;

        private Boolean _isLoggedIn = false;
        private String _userId;
        private String _userDisplayName;

        public Boolean IsLoggedIn
        {
            get => this._isLoggedIn;
            private set => this._isLoggedIn = value;
        }

        public String UserId
        {
            get => this._userId;
            private set => this._userId = value;
        }

        public String UserDisplayName
        {
            get => this._userDisplayName;
            private set => this._userDisplayName = value;
        }

        public event EventHandler<UserAccountStatusChangedEventArgs> StatusChanged;

        internal event EventHandler<EventArgs> LoginRequested;
        internal event EventHandler<EventArgs> LogoutRequested;

        public UserAccountManager(EvteFen evteFen) : base(evteFen)
        {
            this._ignoreProducerLogin = ZalbevanSettings.Instance.Get("ignore_producer_login", false);
        }

        public void Login()
        {
            if (this._ignoreProducerLogin)
            {
                // With login handling bypassed, the user counts as logged in with null id and
                // name, which SetUserAccount turns into empty strings.
                Helpers.StartNewTask(() => this.SetUser(null, null), TaskCreationOptions.LongRunning);
            }
            else
            {
                // With no subscriber, nothing happens and the logged-in state stays as it was.
                this.LoginRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Logout()
        {
            if (this._ignoreProducerLogin)
            {
                Helpers.StartNewTask(this.ResetUser, TaskCreationOptions.LongRunning);
            }
            else
            {
                this.LogoutRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void SetUser(String producerUserId, String producerUserDisplayName)
        {
            this.SetUserAccount(true, producerUserId, producerUserDisplayName);
        }

        internal void ResetUser()
        {
            this.SetUserAccount(false, null, null);
        }

        private void SetUserAccount(Boolean isLoggedIn, String producerUserId, String producerUserDisplayName)
        {
            this.IsLoggedIn = isLoggedIn;
            // While logged in, a null id becomes "" so it is never null; while logged out, both
            // values are always null. Example: SetUser(null, "x") gives UserId "" and
            // UserDisplayName "x".
            this.UserId = isLoggedIn ? producerUserId ?? "" : null;
            this.UserDisplayName = isLoggedIn ? producerUserDisplayName ?? "" : null;

            // Raised on every call, even when the state did not change, and carries a copy of the
            // values just set.
            this.StatusChanged?.Invoke(this, new UserAccountStatusChangedEventArgs(this.IsLoggedIn, this.UserId, this.UserDisplayName));
        }
    }

    /// <summary>
    /// Setters are private, so handlers get a snapshot they cannot alter.
    /// </summary>
    public class UserAccountStatusChangedEventArgs : EventArgs
    {
        private Boolean _isLoggedIn;
        private String _userId;
        private String _userDisplayName;

        public Boolean IsLoggedIn
        {
            get => this._isLoggedIn;
            private set => this._isLoggedIn = value;
        }

        public String UserId
        {
            get => this._userId;
            private set => this._userId = value;
        }

        public String UserDisplayName
        {
            get => this._userDisplayName;
            private set => this._userDisplayName = value;
        }

        public UserAccountStatusChangedEventArgs(Boolean isLoggedIn, String userId, String userDisplayName)
        {
            this.IsLoggedIn = isLoggedIn;
            this.UserId = userId;
            this.UserDisplayName = userDisplayName;
        }
    }
}
