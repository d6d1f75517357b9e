namespace EvteFen
{
    #region Using Directives

    using System;

    #endregion

    /// <summary>
    /// Lookups into the 2.0 layout of an application profile. Each returns false, and does not
    /// throw, when the layout is not a ProfileLayout20.
    /// </summary>
    public static class ProfileLayout20Extensions
    {
        /// <summary>
        /// Attempts to retrieve the specified mode from the given <see cref="ApplicationProfile"/> as a <see cref="ProfileLayoutMode20"/>.
        /// </summary>
        /// <param name="applicationProfile">The application profile containing layout modes.</param>
        /// <param name="modeName">The name of the mode to retrieve.</param>
        /// <param name="layoutMode20">When this method returns, contains the <see cref="ProfileLayoutMode20"/> if the mode was found and is
        /// of the correct type; otherwise, <c>null</c>.</param>
        /// <returns><c>true</c> if the mode was found and is a <see cref="ProfileLayoutMode20"/>, <c>false</c> otherwise.</returns>
        public static Boolean TryGetLayoutMode20(this ApplicationProfile applicationProfile, String modeName, out ProfileLayoutMode20 layoutMode20)
        {
            // The out value must be assigned before the pattern test. A layout of another type
            // short-circuits the expression, so TryGetLayoutMode is never called.
            layoutMode20 = null;
            return applicationProfile.Layout is ProfileLayout20 profileLayout20 && profileLayout20.TryGetLayoutMode(modeName, out layoutMode20);
        }

        /// <summary>
        /// Attempts to retrieve a workspace from a specified mode within a <see cref="ApplicationProfile"/>.
        /// </summary>
        /// <param name="applicationProfile">The application profile containing the layout information.</param>
        /// <param name="modeName">The name of the mode to search within the profile.</param>
        /// <param name="workspaceName">The name of the workspace to retrieve.</param>
        /// <param name="workspace">When this method returns, contains the <see cref="ProfileLayoutWorkspace20"/> if found; otherwise, <c>null</c>.</param>
        /// <returns><c>true</c> if the specified workspace was found in the <see cref="ProfileLayoutMode20"/>; otherwise, <c>false</c>.</returns>
        public static Boolean TryGetWorkspace20(this ApplicationProfile applicationProfile, String modeName, String workspaceName, out ProfileLayoutWorkspace20 workspace)
        {
            workspace = null;
            // A null or empty workspace name resolves to the mode's home workspace, because
            // TryGetWorkspace treats it that way.
            return applicationProfile.Layout is ProfileLayout20 profileLayout20
                && profileLayout20.TryGetLayoutMode(modeName, out var layoutMode20)
                && layoutMode20.TryGetWorkspace(workspaceName, out workspace);
        }

        /// <summary>
        /// Checks if the device type associated with the specified application profile is a Zalbevan 2.0 device.
        /// </summary>
        /// <param name="applicationProfile">The application profile to check.</param>
        /// <returns><c>true</c> if the application profile corresponds to a Zalbevan 2.0 device; otherwise, <c>false</c>.</returns>
        public static Boolean IsZalbevan20Device(this ApplicationProfile applicationProfile)
        {
            // A null profile is compared as the enum's default value instead of throwing. The same
            // holds for the 5.0 check below.
            return (applicationProfile?.DeviceType ?? default) == DeviceType.Zalbevan20;
        }

        /// <summary>
        /// Checks if the device type associated with the specified application profile is a Zalbevan 5.0 device.
        /// </summary>
        /// <param name="applicationProfile">The application profile to check.</param>
        /// <returns><c>true</c> if the application profile corresponds to a Zalbevan 5.0 device; otherwise, <c>false</c>.</returns>
        public static Boolean IsZalbevan50Device(this ApplicationProfile applicationProfile)
        {
            return (applicationProfile?.DeviceType ?? default) == DeviceType.Zalbevan5;
        }
    }
}
