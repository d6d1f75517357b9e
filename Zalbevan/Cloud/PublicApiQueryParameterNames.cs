namespace Zalbevan.Cloud
{
    using System;

    /// <summary>Names of the query parameters that the sign-in adds to the authority's request.</summary>
    public static class PublicApiQueryParameterNames
    {
        /// <summary>The OpenID Connect parameter for the languages of the sign-in pages.</summary>
        public const String Ui_Locales = "ui_locales";
    }
}
