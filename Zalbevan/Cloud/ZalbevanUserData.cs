namespace Zalbevan.Cloud
{
    using System;

    /// <summary>The signed-in cloud user, as the sign-in's ID token names it.</summary>
    public class ZalbevanUserData
    {
        public String AccountId { get; set; }

        public String EmailAddress { get; set; }

        public String DisplayName { get; set; }

        public String FirstName { get; set; }

        public String LastName { get; set; }
    }
}
