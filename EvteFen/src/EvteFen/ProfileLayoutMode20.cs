/*
 * Holds one layout mode's touch, encoder and wheel pages together with the workspaces that group
 * them. Workspaces refer to pages only by name, so callers resolve those names through the
 * case-insensitive Get*Page lookups here. The home workspace is the one named by
 * HomeWorkspaceName, or else the first workspace in the list. Plugin cleanup is run over the touch
 * pages and the encoder pages. The preview is built from the first touch page and the first
 * encoder page of the home workspace.
 */
namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;

    #endregion

    public class ProfileLayoutMode20 : ProfileLayoutMode
    {
        /// <summary>
        /// These lists own the page objects, while workspaces keep only page names, so a page
        /// listed by a workspace but missing here resolves to null.
        /// </summary>
        private List<ProfileLayoutButtonPage> _touchPages = new List<ProfileLayoutButtonPage>();
        private List<ProfileLayoutEncoderPage> _encoderPages = new List<ProfileLayoutEncoderPage>();
        private List<ProfileLayoutWheelPage> _wheelPages = new List<ProfileLayoutWheelPage>();
        private List<ProfileLayoutWorkspace20> _workspaces = new List<ProfileLayoutWorkspace20>();

        /// <summary>
        /// May be null or empty, or may name no existing workspace; the home lookups below then
        /// fall back to the first workspace.
        /// </summary>
        private String _homeWorkspaceName;

        public List<ProfileLayoutButtonPage> TouchPages { get => this._touchPages; set => this._touchPages = value; }

        public List<ProfileLayoutEncoderPage> EncoderPages { get => this._encoderPages; set => this._encoderPages = value; }

        public List<ProfileLayoutWheelPage> WheelPages { get => this._wheelPages; set => this._wheelPages = value; }

        public List<ProfileLayoutWorkspace20> Workspaces { get => this._workspaces; set => this._workspaces = value; }

        public String HomeWorkspaceName { get => this._homeWorkspaceName; set => this._homeWorkspaceName = value; }

        public ProfileLayoutMode20()
        {
        }

        public ProfileLayoutMode20(DeviceType deviceType, String modeName) : base(deviceType, modeName)
        {
        }

        public ProfileLayoutButtonPage GetTouchPage(String pageName)
        {
            // Matching ignores case, and when several names match, the first one in list order is
            // returned; null means no match.
            return this.TouchPages.FirstOrDefault(a => a.Name.EqualsNoCase(pageName));
        }

        public ProfileLayoutEncoderPage GetEncoderPage(String pageName)
        {
            return this.EncoderPages.FirstOrDefault(a => a.Name.EqualsNoCase(pageName));
        }

        public ProfileLayoutWheelPage GetWheelPage(String pageName)
        {
            return this.WheelPages.FirstOrDefault(a => a.Name.EqualsNoCase(pageName));
        }

        public ProfileLayoutWorkspace20 GetWorkspace(String workspaceName)
        {
            return this.Workspaces.FirstOrDefault(a => a.Name.EqualsNoCase(workspaceName));
        }

        public Boolean TryGetWorkspace(String workspaceName, out ProfileLayoutWorkspace20 workspace)
        {
            // A null or empty name selects the home workspace, so this succeeds whenever at least
            // one workspace exists.
            workspace = String.IsNullOrEmpty(workspaceName) ? this.GetHomeWorkspace() : this.GetWorkspace(workspaceName);

            return (workspace != null);
        }

        /// <summary>
        /// Unlike GetHomeWorkspace, a stored name is returned without checking that a workspace has
        /// it; with no stored name and no workspaces the result is null.
        /// </summary>
        public String GetHomeWorkspaceName() =>
            !String.IsNullOrEmpty(this.HomeWorkspaceName)
                ? this.HomeWorkspaceName
                : this.Workspaces.FirstOrDefault()?.Name;

        /// <summary>
        /// Example: with HomeWorkspaceName "Main" and no workspace of that name, the first
        /// workspace is returned.
        /// </summary>
        public ProfileLayoutWorkspace20 GetHomeWorkspace() =>
            this.GetWorkspace(this.HomeWorkspaceName) ?? this.Workspaces.FirstOrDefault();

        public Boolean TryGetHomeWorkspace(out ProfileLayoutWorkspace20 workspace)
        {
            workspace = this.GetHomeWorkspace();
            return workspace != null;
        }

        public override Boolean CleanupPluginActions(Func<String, String, Boolean> shouldActionBeUnassigned)
        {
            // The result is combined with |=, so every page is still cleaned after one reports a
            // change; the result is true if any page changed. Wheel pages are not visited.
            var result = false;

            foreach (var page in this.TouchPages)
            {
                result |= ProfileLayout20.CleanupPage(shouldActionBeUnassigned, page, this.ModeName);
            }

            foreach (var page in this.EncoderPages)
            {
                result |= ProfileLayout20.CleanupPage(shouldActionBeUnassigned, page, this.ModeName);
            }

            return result;
        }

        public override ApplicationProfilePreview GetProfilePreview(EvteFen evteFen, ApplicationProfile applicationProfile)
        {
            // Same fallback as GetHomeWorkspace: the named home workspace first, then the first
            // workspace.
            var workspace = this.Workspaces.FirstOrDefault(a => a.Name.EqualsNoCase(this.HomeWorkspaceName))
                ?? this.Workspaces.FirstOrDefault();

            if (workspace == null)
            {
                Tracer.Warning("No workspaces available in ProfileLayoutMode20.GetProfilePreview()");
                return null;
            }

            var preview = new ApplicationProfilePreview();

            // An empty name list gives a null name, so the lookup fails and the mode's first touch
            // page is used instead.
            var touchPageName = workspace.TouchPageNames.FirstOrDefault();
            var touchPage = this.GetTouchPage(touchPageName) ?? this.TouchPages.FirstOrDefault();

            // Adds one preview per control index, so each preview list grows by exactly
            // Controls.Length entries; a null page adds nothing.
            void AddControl<T>(List<ApplicationProfileControlPreview> controlPreviewList, ProfileLayoutPage<T> page)
                where T : ProfileLayoutControl
            {
                if (page == null)
                {
                    return;
                }

                for (var key = 0; key < page.Controls.Length; key += 1)
                {
                    // The rotate action is preferred, and the press action is used only when the
                    // rotate action is null.
                    var action = page.GetRotateAction(key, false) ?? page.GetPressAction(key, false);

                    var controlPreview = ApplicationProfilePreview.CreateControlPreview(evteFen, applicationProfile, key, action);
                    controlPreviewList.Add(controlPreview);
                }
            }

            AddControl(preview.ButtonPages, touchPage);

            // Encoder pages resolve with the same fallback as touch pages.
            var encoderPageName = workspace.EncoderPageNames.FirstOrDefault();
            var encoderPage = this.GetEncoderPage(encoderPageName) ?? this.EncoderPages.FirstOrDefault();
            AddControl(preview.EncoderPages, encoderPage);

            return preview;
        }
    }
}
