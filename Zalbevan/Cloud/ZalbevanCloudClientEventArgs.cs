namespace Zalbevan.Cloud
{
    using System;

    /// <summary>The user changed: UserData is the signed-in user, or null after signing out.</summary>
    public class ZalbevanLoginStatusChangedEventArgs : EventArgs
    {
        public ZalbevanLoginStatusChangedEventArgs(ZalbevanUserData userData)
        {
            this.UserData = userData;
        }

        public ZalbevanUserData UserData { get; }
    }

    /// <summary>A sign-in that was started did not succeed.</summary>
    public class ZalbevanLoginFailedEventArgs : EventArgs
    {
        public ZalbevanLoginFailedEventArgs(Exception error)
        {
            this.Error = error;
        }

        public Exception Error { get; }
    }
}
