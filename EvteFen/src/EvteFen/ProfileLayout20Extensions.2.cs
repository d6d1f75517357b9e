/*
 * Extension helpers that read a mode or workspace from a profile whose layout is a
 * ProfileLayout20, and that test a profile's device type. For any other kind of layout they return
 * false with a null result.
 */
namespace EvteFen
{
    using System;

    public static class ProfileLayout20Extensions
    {
        public static Boolean TryGetLayoutMode20(this ApplicationProfile applicationProfile, String modeName, out ProfileLayoutMode20 layoutMode20)
        {
            layoutMode20 = null;

            if (applicationProfile.Layout is ProfileLayout20 profileLayout20)
            {
                return profileLayout20.TryGetLayoutMode(modeName, out layoutMode20);
            }

            return false;
        }

        /// <summary>
        /// An empty or null workspace name resolves to the mode's home workspace, through
        /// TryGetWorkspace.
        /// </summary>
        public static Boolean TryGetWorkspace20(this ApplicationProfile applicationProfile, String modeName, String workspaceName, out ProfileLayoutWorkspace20 workspace)
        {
            workspace = null;

            if (applicationProfile.Layout is ProfileLayout20 profileLayout20)
            {
                if (!profileLayout20.TryGetLayoutMode(modeName, out var layoutMode20))
                {
                    return false;
                }

                return layoutMode20.TryGetWorkspace(workspaceName, out workspace);
            }

            return false;
        }

        /// <summary>
        /// The null-conditional cast makes a null profile compare as false instead of throwing.
        /// </summary>
        public static Boolean IsZalbevan20Device(this ApplicationProfile applicationProfile) => (Int32?)applicationProfile?.DeviceType == (Int32)DeviceType.Zalbevan20;

        public static Boolean IsZalbevan50Device(this ApplicationProfile applicationProfile) => (Int32?)applicationProfile?.DeviceType == (Int32)DeviceType.Zalbevan50;
    }
}
