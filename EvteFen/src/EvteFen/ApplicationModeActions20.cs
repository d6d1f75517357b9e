/*
 * Builds the navigation actions for one layout mode of a version-20 profile: one entry per
 * workspace, plus one per touch, encoder and wheel page in each workspace. It then supplies
 * Width90 images for those actions. The constructor computes all four lists once, in order, and
 * stores them in the public properties. Each list is built eagerly by ForEachWorkspace, which
 * walks the mode's workspaces and lets a per-workspace callback append to one shared list.
 * GetPageLinks is the common generator for the three page kinds; the kinds differ only in which
 * page names are read, how a display name is looked up, and which action name and category are
 * used.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Zalbevan;

namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    public class ApplicationModeActions20 : ApplicationModeActions
    {
        public IEnumerable<ApplicationAction> WorkspaceLinks { get; set; }

        public IEnumerable<ApplicationAction> TouchPageLinks { get; set; }

        public IEnumerable<ApplicationAction> EncoderPageLinks { get; set; }

        public IEnumerable<ApplicationAction> WheelPageLinks { get; set; }

        public ApplicationModeActions20(EvteFen evteFen, DeviceType deviceType, SupportedApplication application, ApplicationProfile profile, ProfileLayoutMode layoutMode) : base(evteFen, deviceType, application, profile, layoutMode)
        {
            try
            {
                // Both casts use as, so a layout or mode of another type yields null. The
                // generators then throw inside ForEachWorkspace, which traces the error and
                // returns whatever it had already collected.
                this._layout20 = (profile.Layout as ProfileLayout20);
                this._layoutMode20 = (layoutMode as ProfileLayoutMode20);
                this.WorkspaceLinks = this.GetWorkspaceLinks();
                this.TouchPageLinks = this.GetTouchPageLinks();
                this.EncoderPageLinks = this.GetEncoderPageLinks();
                this.WheelPageLinks = this.GetWheelPageLinks();
            }
            catch (Exception inner)
            {
                // Only exceptions that escape the generators reach here; the failure is logged
                // together with the inputs, and the object is still constructed.
                Tracer.Warning(inner, "ApplicationModeActions20: deviceType: {0}, application: {1}, profile: {2}, layoutMode: {3}", new object[]
                {
                    deviceType,
                    application,
                    profile.Name,
                    layoutMode.ModeName
                });
            }
        }

        private IEnumerable<ApplicationAction> GetWorkspaceLinks()
        {
            return this.ForEachWorkspace(new Action<ProfileLayoutWorkspace20, List<ApplicationAction>>(this.AddEntry));
        }

        private IEnumerable<ApplicationAction> GetTouchPageLinks()
        {
            return this.GetPageLinks((ProfileLayoutWorkspace20 workspace) => workspace.TouchPageNames, (ProfileLayout20 layout, string mode, string pageName) => layout.GetTouchPage(mode, pageName).DisplayName, "SelectTouchPage", "Touch page");
        }

        private IEnumerable<ApplicationAction> GetEncoderPageLinks()
        {
            return this.GetPageLinks((ProfileLayoutWorkspace20 workspace) => workspace.EncoderPageNames, (ProfileLayout20 layout, string mode, string pageName) => layout.GetEncoderPage(mode, pageName).DisplayName, "SelectEncoderPage", "Encoder page");
        }

        private IEnumerable<ApplicationAction> GetWheelPageLinks()
        {
            return this.GetPageLinks((ProfileLayoutWorkspace20 workspace) => workspace.WheelPageNames, (ProfileLayout20 layout, string mode, string pageName) => layout.GetWheelPage(mode, pageName).DisplayName, "SelectWheelPage", "Wheel page");
        }

        /// <summary>
        /// Example: mode "Edit", workspace "Main", page "P1" and actionName "SelectTouchPage" give
        /// the parameters "Edit.Main.P1". The display name is looked up by mode and page name only,
        /// and the workspace's display name and the category are passed along with it.
        /// </summary>
        private IEnumerable<ApplicationAction> GetPageLinks(Func<ProfileLayoutWorkspace20, IEnumerable<string>> pageNamesSelector, Func<ProfileLayout20, string, string, string> displayNameSelector, string actionName, string category)
        {
            return this.ForEachWorkspace(delegate (ProfileLayoutWorkspace20 workspace, List<ApplicationAction> actions)
            {
                foreach (string pageName in pageNamesSelector(workspace))
                {
                    string pageActionName = Zalbevan.ActionString.ToString(actionName, string.Format("{0}.{1}.{2}", this._layoutMode20.ModeName, workspace.Name, pageName));
                    string displayName = displayNameSelector(this._layout20, this._layoutMode20.ModeName, pageName);
                    actions.Add(new ApplicationAction(pageActionName, displayName, "", workspace.DisplayName, category, true));
                }
            });
        }

        /// <summary>
        /// The list is filled eagerly rather than yielded, so all lookups happen during
        /// construction. If one workspace throws, the actions added before it are kept and later
        /// workspaces are skipped.
        /// </summary>
        private IEnumerable<ApplicationAction> ForEachWorkspace(Action<ProfileLayoutWorkspace20, List<ApplicationAction>> generateActions)
        {
            List<ApplicationAction> actions = new List<ApplicationAction>();
            try
            {
                foreach (ProfileLayoutWorkspace20 workspace in this._layoutMode20.Workspaces)
                {
                    generateActions(workspace, actions);
                }
            }
            catch (Exception inner)
            {
                Tracer.Warning(inner, "GetWorkspaceLinks");
            }
            return actions;
        }

        /// <summary>
        /// Starts from the base class's images and adds those for the workspace, touch, encoder and
        /// wheel links, all into the same dictionary.
        /// </summary>
        public override Dictionary<string, string> GetActionImages90()
        {
            Dictionary<string, string> actionImages = base.GetActionImages90();
            this.Decorator(this.WorkspaceLinks, actionImages);
            this.Decorator(this.TouchPageLinks, actionImages);
            this.Decorator(this.EncoderPageLinks, actionImages);
            this.Decorator(this.WheelPageLinks, actionImages);
            return actionImages;
        }

        private void AddEntry(ProfileLayoutWorkspace20 workspace, List<ApplicationAction> actions)
        {
            // Workspace entries carry only the mode and the workspace, e.g. "Edit.Main", one level
            // shorter than the page parameters.
            string actionParameters = string.Concat(new string[]
            {
                this._layoutMode20.ModeName,
                ".",
                workspace.Name
            });
            ApplicationAction item = new ApplicationAction(Zalbevan.ActionString.ToString("SelectWorkspace", actionParameters), workspace.DisplayName, workspace.Description, "", "Workspace", true);
            actions.Add(item);
        }

        private void Decorator(IEnumerable<ApplicationAction> actions, Dictionary<string, string> currentActionImages)
        {
            base.GetActionImages(actions, PluginImageSize.Width90, currentActionImages, ActionImageBuilderFlags.Default);
        }

        private readonly ProfileLayout20 _layout20;

        private readonly ProfileLayoutMode20 _layoutMode20;
    }
}
