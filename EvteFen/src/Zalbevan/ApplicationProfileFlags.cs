namespace Zalbevan
{
    using System;

    /// <summary>Flags stored with an application profile.</summary>
    [Flags]
    public enum ApplicationProfileFlags
    {
        None = 0,

        /// <summary>The profile can be updated to the version 6 layout.</summary>
        UpdateVersion6_Possible = 1,
    }
}
