/*
 * Holds a read-only preview of an application profile as a tree: a profile has modes, each mode
 * has pages, and each page has controls. Each collection is created once and exposed only through
 * a getter, so callers fill the existing lists and cannot swap them out. A control preview is
 * fixed at construction and has no setters.
 */
using System;
using System.Collections.Generic;

namespace EvteFen
{
    public class ApplicationProfile70ModePreview
    {
        /// <summary>
        /// Created empty with the object, so Pages is never null even before any page is added.
        /// </summary>
        private readonly List<ApplicationProfile70PagePreview> pages = new List<ApplicationProfile70PagePreview>();

        public string ModeName { get; set; }

        public List<ApplicationProfile70PagePreview> Pages => this.pages;
    }

    public class ApplicationProfile70PagePreview
    {
        private readonly List<ApplicationProfileControlPreview> controls = new List<ApplicationProfileControlPreview>();

        public string PageName { get; set; }

        public List<ApplicationProfileControlPreview> Controls => this.controls;
    }

    public class ApplicationProfile70Preview
    {
        /// <summary>
        /// Starts empty, and callers add modes through Modes because the list itself cannot be
        /// replaced.
        /// </summary>
        private readonly List<ApplicationProfile70ModePreview> modes = new List<ApplicationProfile70ModePreview>();

        public List<ApplicationProfile70ModePreview> Modes => this.modes;
    }

    public class ApplicationProfileControlPreview
    {
        private readonly Int32 _controlId;

        private readonly string _actionName;

        private readonly string _displayName;

        private readonly string _description;

        private readonly string _image;

        public Int32 ControlId => this._controlId;

        public string ActionName => this._actionName;

        public string DisplayName => this._displayName;

        public string Description => this._description;

        public string Image => this._image;

        /// <summary>
        /// Values are stored exactly as passed, with no null or range checks, and can't change
        /// afterwards.
        /// </summary>
        public ApplicationProfileControlPreview(Int32 controlId, string actionName, string displayName, string description, string image)
        {
            this._controlId = controlId;
            this._actionName = actionName;
            this._displayName = displayName;
            this._description = description;
            this._image = image;
        }
    }
}
