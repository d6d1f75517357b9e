/*
 * Builds a user description from account data, filling the display name through a chain of
 * fallbacks so that, once that constructor finishes, the name is never null or empty.
 */
namespace Zalbevan
{
    using System;
    using Zalbevan.Cloud;

    public class CloudUserInfo
    {
        public String Id { get; }
        
        public String Email { get; set; }
        
        public String DisplayName { get; set; }

        /// <summary>
        /// Leaves Id null, since Id has no setter and is assigned only in the other constructor.
        /// </summary>
        public CloudUserInfo()
        {
        }

        internal CloudUserInfo(ZalbevanUserData userData)
        {
            this.Id = userData.AccountId;
            this.Email = userData.EmailAddress;
            this.DisplayName = userData.DisplayName;
            
            // The literal text "null", matched through EqualsNoCase, is cleared so the fallbacks
            // below replace it.
            if (this.DisplayName.EqualsNoCase("null"))
            {
                this.DisplayName = null;
            }

            if (String.IsNullOrEmpty(this.DisplayName))
            {
                this.DisplayName = userData.FirstName;
            }

            if (String.IsNullOrEmpty(this.DisplayName))
            {
                this.DisplayName = userData.LastName;
            }

            if (String.IsNullOrEmpty(this.DisplayName))
            {
                this.DisplayName = userData.EmailAddress;
            }

            // Last resort when name fields and email are all empty: a fixed placeholder name.
            if (String.IsNullOrEmpty(this.DisplayName))
            {
                this.DisplayName = "Logi user";
            }
        }
    }
}
