/*
 * Keeps, for one workspace, ordered lists of touch, encoder and wheel page names that point at
 * pages owned by the mode. The Add methods skip a name that is already present, compared without
 * regard to case. The Remove methods refuse to empty a list. GetPageNames and SetPageNames pick
 * one of the three lists by page type and throw for any other type.
 */
namespace EvteFen
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;

    #endregion

    public class ProfileLayoutWorkspace20 : ProfileLayoutWorkspace
    {
        private List<String> _touchPageNames = new List<String>();
        private List<String> _encoderPageNames = new List<String>();
        private List<String> _wheelPageNames = new List<String>();
        private List<String> _activationActions = new List<String>();

        /// <summary>
        /// List order is page order: page navigation uses each name's index to decide which pages
        /// get "previous" and "next" arrows.
        /// </summary>
        public List<String> TouchPageNames { get => this._touchPageNames; set => this._touchPageNames = value; }
        public List<String> EncoderPageNames { get => this._encoderPageNames; set => this._encoderPageNames = value; }
        public List<String> WheelPageNames { get => this._wheelPageNames; set => this._wheelPageNames = value; }
        public List<String> ActivationActions { get => this._activationActions; set => this._activationActions = value; }

        public ProfileLayoutWorkspace20()
        {
        }

        /// <summary>
        /// Copies only the item names, in enumeration order, and does no duplicate check, unlike
        /// the Add methods.
        /// </summary>
        public ProfileLayoutWorkspace20(IEnumerable<ProfileLayoutItem> touchPages, IEnumerable<ProfileLayoutItem> encoderPages, IEnumerable<ProfileLayoutItem> wheelPages)
        {
            this.TouchPageNames.AddRange(touchPages.Select(k => k.Name));
            this.EncoderPageNames.AddRange(encoderPages.Select(k => k.Name));
            this.WheelPageNames.AddRange(wheelPages.Select(k => k.Name));
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes made by the caller show up in the
        /// workspace.
        /// </summary>
        public List<String> GetPageNames(ProfileLayoutWorkspace20PageType pageType)
        {
            switch (pageType)
            {
                case ProfileLayoutWorkspace20PageType.TouchPage:
                    return this.TouchPageNames;

                case ProfileLayoutWorkspace20PageType.EncoderPage:
                    return this.EncoderPageNames;

                case ProfileLayoutWorkspace20PageType.WheelPage:
                    return this.WheelPageNames;

                default:
                    throw new ArgumentException($"PageType {pageType} not supported.", nameof(pageType));
            }
        }

        /// <summary>
        /// Stores the caller's list reference itself, so later edits to that list change the
        /// workspace.
        /// </summary>
        public void SetPageNames(ProfileLayoutWorkspace20PageType pageType, List<String> pageNames)
        {
            switch (pageType)
            {
                case ProfileLayoutWorkspace20PageType.TouchPage:
                    this.TouchPageNames = pageNames;
                    break;

                case ProfileLayoutWorkspace20PageType.EncoderPage:
                    this.EncoderPageNames = pageNames;
                    break;

                case ProfileLayoutWorkspace20PageType.WheelPage:
                    this.WheelPageNames = pageNames;
                    break;

                default:
                    throw new ArgumentException($"PageType {pageType} not supported.", nameof(pageNames));
            }
        }

        public Boolean HasTouchPage(String pageName)
        {
            return this.TouchPageNames.ContainsNoCase(pageName);
        }

        /// <summary>
        /// Duplicates are ignored without regard to case: adding "page1" when "Page1" is listed
        /// does nothing.
        /// </summary>
        public void AddTouchPage(String pageName)
        {
            if (!this.HasTouchPage(pageName))
            {
                this.TouchPageNames.Add(pageName);
            }
        }

        public Boolean RemoveTouchPage(String pageName)
        {
            // Keeps at least one name: with a single name present this returns false, even when
            // that name matches.
            if (this.TouchPageNames.Count <= 1)
            {
                return false;
            }

            // Returns false when the name is not in the list.
            return this.TouchPageNames.Remove(pageName);
        }

        public Boolean HasEncoderPage(String pageName)
        {
            return this.EncoderPageNames.ContainsNoCase(pageName);
        }

        public void AddEncoderPage(String pageName)
        {
            if (!this.HasEncoderPage(pageName))
            {
                this.EncoderPageNames.Add(pageName);
            }
        }

        public Boolean RemoveEncoderPage(String pageName)
        {
            // Same rule as RemoveTouchPage: the last remaining encoder page name is never removed.
            if (this.EncoderPageNames.Count <= 1)
            {
                return false;
            }

            return this.EncoderPageNames.Remove(pageName);
        }

        public Boolean HasWheelPage(String pageName)
        {
            return this.WheelPageNames.ContainsNoCase(pageName);
        }

        public void AddWheelPage(String pageName)
        {
            if (!this.HasWheelPage(pageName))
            {
                this.WheelPageNames.Add(pageName);
            }
        }

        public Boolean RemoveWheelPage(String pageName)
        {
            // Same rule for wheel pages: a list holding one name is left unchanged.
            if (this.WheelPageNames.Count <= 1)
            {
                return false;
            }

            return this.WheelPageNames.Remove(pageName);
        }
    }
}
