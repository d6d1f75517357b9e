namespace Zalbevan
{
    using System;

    /// <summary>
    /// One string made of several parts, e.g. a lookup key of an action's name, parameter and state;
    /// null parts count as empty.
    /// </summary>
    public partial class CombinedString
    {
        public static String GetString(params String[] parts) => parts == null ? "" : String.Concat(parts);
    }
}
