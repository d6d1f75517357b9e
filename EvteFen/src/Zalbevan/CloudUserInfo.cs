/*
 * Builds a user profile from account data, choosing the first usable name among display name,
 * first name, last name, email, then a default.
 */
namespace Zalbevan
{
    using Zalbevan.Cloud;

    public class CloudUserInfo
    {
        public String Id { get; }
        public String Email { get; set; }
        public String DisplayName { get; set; }

        /// <summary>
        /// Leaves Id null, since Id has no setter and only the internal constructor assigns it.
        /// </summary>
        public CloudUserInfo()
        {
        }

        internal CloudUserInfo(ZalbevanUserData userInfo)
        {
            this.Id = userInfo.AccountId;

            this.DisplayName = userInfo.DisplayName;
            // A display name of "undefined" is treated as absent, so the fallback chain below
            // runs.
            if (this.DisplayName.EqualsNoCase("undefined"))
            {
                this.DisplayName = null;
            }

            if (String.IsNullOrEmpty(this.DisplayName))
            {
                this.DisplayName = userInfo.FirstName;
            }
            if (String.IsNullOrEmpty(this.DisplayName))
            {
                this.DisplayName = userInfo.LastName;
            }
            if (String.IsNullOrEmpty(this.DisplayName))
            {
                this.DisplayName = userInfo.EmailAddress;
            }
            if (String.IsNullOrEmpty(this.DisplayName))
            {
                this.DisplayName = EvteFen.UserDisplayNameDefault;
            }

            this.Email = userInfo.EmailAddress;
        }
    }
}
