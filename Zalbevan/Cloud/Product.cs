namespace Zalbevan
{
    using System;

    /// <summary>The product's name, as the service gives it to the cloud (its HTTP user agent).</summary>
    public static class Product
    {
        public const String Name = "Zalbevan";
    }
}
