namespace Zalbevan.Cloud
{
    using System;

    /// <summary>The tokens of one sign-in, copied from the sign-in library's result.</summary>
    public class NativeAuthenticationResult
    {
        public String AccessToken { get; set; }

        public DateTimeOffset ExpiresOn { get; set; }

        public String IdToken { get; set; }

        public Boolean IsExtendedLifeTimeToken { get; set; }

        public String TenandId { get; set; }

        public String TokenType { get; set; }

        public String UniqueId { get; set; }
    }
}
