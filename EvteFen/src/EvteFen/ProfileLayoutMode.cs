/*
 * Holds one mode's part of a device profile layout: its device type, mode name, optional parent
 * mode name, an untyped actions object and lists of dynamic button and encoder pages.
 * ProfileLayout creates these per application mode, sets ParentModeName afterwards and looks them
 * up by ModeName.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using EvteFen = global::Zalbevan.EvteFen;

public abstract class ProfileLayoutMode
{
    private DeviceType deviceType;
    private String modeName;
    private String parentModeName;
    /// <summary>
    /// Typed as Object, so its shape is left to subclasses and callers.
    /// </summary>
    private Object actions;
    /// <summary>
    /// Neither page list has an initializer, so both stay null until assigned.
    /// </summary>
    private List<PluginDynamicButtonPage> dynamicButtonPages;
    private List<PluginDynamicEncoderPage> dynamicEncoderPages;

    public DeviceType DeviceType
    {
        get => this.deviceType;
        set => this.deviceType = value;
    }

    /// <summary>
    /// ProfileLayout matches this ignoring case and skips adding a mode whose name already exists,
    /// so it should stay unique within one layout.
    /// </summary>
    public String ModeName
    {
        get => this.modeName;
        set => this.modeName = value;
    }

    public String ParentModeName
    {
        get => this.parentModeName;
        set => this.parentModeName = value;
    }

    public Object Actions
    {
        get => this.actions;
        set => this.actions = value;
    }

    public List<PluginDynamicButtonPage> DynamicButtonPages
    {
        get => this.dynamicButtonPages;
        set => this.dynamicButtonPages = value;
    }

    public List<PluginDynamicEncoderPage> DynamicEncoderPages
    {
        get => this.dynamicEncoderPages;
        set => this.dynamicEncoderPages = value;
    }

    public ProfileLayoutMode()
    {
    }

    /// <summary>
    /// ParentModeName stays null unless set afterwards, as ProfileLayout does from ApplicationMode.
    /// </summary>
    public ProfileLayoutMode(DeviceType deviceType, String modeName)
    {
        this.DeviceType = deviceType;
        this.ModeName = modeName;
    }

    /// <summary>
    /// The base version unassigns nothing and reports false.
    /// </summary>
    public virtual Boolean CleanupPluginActions(Func<String, String, Boolean> shouldActionBeUnassigned) => false;

    /// <summary>
    /// Null means this mode offers no preview.
    /// </summary>
    public virtual ApplicationProfilePreview GetProfilePreview(EvteFen evteFen,
                                                               ApplicationProfile applicationProfile) => null;
}
