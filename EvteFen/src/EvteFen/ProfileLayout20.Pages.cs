namespace EvteFen
{
    using System;
    using System.Linq;

    /// <summary>
    /// Deleting pages from a workspace and setting the controls of the round and square pages, as
    /// the websocket API and the workspace deletion call them.
    /// </summary>
    public partial class ProfileLayout20
    {
        /// <summary>
        /// Takes the touch page out of the workspace (with a null workspace name the workspace has
        /// let go of it already). The page itself goes from the mode when no workspace of the mode
        /// names it any more. A workspace keeps its last page.
        /// </summary>
        public Boolean DeleteTouchPage(String modeName, String workspaceName, String pageName)
        {
            if (!this.TryGetLayoutMode(modeName, out var layoutMode) || !this.RemovePageFromWorkspace(modeName, workspaceName, w => w.RemoveTouchPage(pageName)))
            {
                return false;
            }

            if (!layoutMode.Workspaces.Any(w => w.HasTouchPage(pageName)))
            {
                layoutMode.TouchPages.RemoveAll(p => p.Name.EqualsNoCase(pageName));
            }

            this.Save(ProfileLayout20ItemType.TouchPage, workspaceName);

            // The page navigation of the remaining touch pages no longer counts the deleted page.
            PageNavigationHelper.AddPageNavigationToTouchPages(this, layoutMode);

            return true;
        }

        public Boolean DeleteEncoderPage(String modeName, String workspaceName, String pageName)
        {
            if (!this.TryGetLayoutMode(modeName, out var layoutMode) || !this.RemovePageFromWorkspace(modeName, workspaceName, w => w.RemoveEncoderPage(pageName)))
            {
                return false;
            }

            if (!layoutMode.Workspaces.Any(w => w.HasEncoderPage(pageName)))
            {
                layoutMode.EncoderPages.RemoveAll(p => p.Name.EqualsNoCase(pageName));
            }

            this.Save(ProfileLayout20ItemType.EncoderPage, workspaceName);
            return true;
        }

        public Boolean DeleteWheelPage(String modeName, String workspaceName, String pageName)
        {
            if (!this.TryGetLayoutMode(modeName, out var layoutMode) || !this.RemovePageFromWorkspace(modeName, workspaceName, w => w.RemoveWheelPage(pageName)))
            {
                return false;
            }

            if (!layoutMode.Workspaces.Any(w => w.HasWheelPage(pageName)))
            {
                layoutMode.WheelPages.RemoveAll(p => p.Name.EqualsNoCase(pageName));
            }

            this.Save(ProfileLayout20ItemType.WheelPage, workspaceName);
            return true;
        }

        public Boolean ModifyRoundPageControl(Int32 controlIndex, DeviceControlActionType actionType, String action)
        {
            var modified = this.RoundPage?.SetAction(controlIndex, actionType, action) == true;
            return this.SaveIf(modified, ProfileLayout20ItemType.RoundPage, null);
        }

        public Boolean ModifySquarePageControl(Int32 controlIndex, DeviceControlActionType actionType, String action)
        {
            var modified = this.SquarePage?.SetAction(controlIndex, actionType, action) == true;
            return this.SaveIf(modified, ProfileLayout20ItemType.SquarePage, null);
        }

        private Boolean RemovePageFromWorkspace(String modeName, String workspaceName, Func<ProfileLayoutWorkspace20, Boolean> remove)
        {
            if (workspaceName == null)
            {
                return true;
            }

            var workspace = this.GetWorkspace(modeName, workspaceName);
            if (workspace == null)
            {
                Tracer.Error("ProfileLayout: Trying to delete a page from a workspace that doesn't exist in the ProfileLayout.");
                return false;
            }

            return remove(workspace);
        }
    }
}
