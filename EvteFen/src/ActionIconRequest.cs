/*
 * Carries one action icon request: which action and parameters to draw, the size, a template icon
 * with customizations, and whether the icon is active.
 */
using System;
using System.Collections.Generic;

using EvteFen;

internal class ActionIconRequest
{
    public Int32 ActionId { get; set; }

    public Boolean IsActive { get; set; }

    public String ActionName { get; set; }

    public Dictionary<String, String> ActionParameters { get; set; }

    public Int32 Width { get; set; }

    public Int32 Height { get; set; }

    public ActionIcon ActionIconTemplate { get; set; }

    public IconCustomizations ActionIconCustomizations { get; set; }


    public ActionIconRequest()
    {
    }

    /// <summary>
    /// Shallow copy: the parameters dictionary, template and customizations stay shared with src,
    /// so changing them through either object changes both.
    /// </summary>
    public ActionIconRequest(ActionIconRequest src)
    {
        this.ActionId = src.ActionId;
        this.ActionIconCustomizations = src.ActionIconCustomizations;
        this.ActionIconTemplate = src.ActionIconTemplate;
        this.ActionName = src.ActionName;
        this.ActionParameters = src.ActionParameters;
        this.Width = src.Width;
        this.Height = src.Height;
        this.IsActive = src.IsActive;
    }
}
