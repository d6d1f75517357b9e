/*
 * Keeps one wheel tool per wheel page of the current profile state, keyed by page name without
 * regard to case, and tracks which tool is active. UpdateWheelTools matches the tools to the
 * state's wheel pages after the pages are rebuilt. ChangeWheelTool swaps the active tool when the
 * state's wheel page name changes, stopping the old tool before starting the new one. Tools report
 * back through execute, draw and vibrate events, which are subscribed when a tool is created and
 * unsubscribed when it is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalbevan.Devices.Zalbevan2Devices;

// ReSharper disable RedundantStringInterpolation
namespace EvteFen.Devices.Zalbevan2Devices;

public partial class DeviceState20
{
    /// <summary>
    /// AddWheelTool never stores null, so every stored tool has its three events subscribed.
    /// </summary>
    private readonly DictionaryNoCase<WheelTool> _wheelTools = new DictionaryNoCase<WheelTool>();

    public WheelTool WheelTool { get; private set; }
    public String WheelToolPageName { get; private set; }
    /// <summary>
    /// Reset from the tool's LockOnStart each time the active tool changes.
    /// </summary>
    public Boolean WheelToolLocked { get; private set; }

    private void DeleteWheelTools()
    {
        // Each tool is stopped and unsubscribed before the dictionary is emptied.
        foreach (var wheelTool in this._wheelTools.Values)
            this.RemoveWheelTool(wheelTool);

        this._wheelTools.Clear();
    }

    /// <summary>
    /// Devices without a wheel keep no tools. Tools whose page is gone are stopped and dropped, new
    /// pages get tools, and every remaining tool receives its page's current parameters. If the
    /// active page name is empty or no longer has a tool, a new active tool is chosen.
    /// </summary>
    private void UpdateWheelTools()
    {
        if (!this._device.HasWheel)
            return;

        var layoutPages = this._profileState.GetWheelPages();
        var deleteList = new List<String>();

        //  Remove old wheel tools
        foreach (var item in this._wheelTools)
        {
            // Stale keys are collected and removed after the loop, so the dictionary is not
            // changed while it is being enumerated.
            if (!layoutPages.Any(page => page.Name.Equals(item.Key)))
            {
                this.RemoveWheelTool(item.Value);
                deleteList.Add(item.Key);
            }
        }

        foreach (var deleteItem in deleteList)
            this._wheelTools.Remove(deleteItem);

        foreach (var layoutPage in layoutPages)
        {
            if (layoutPage == null)
                continue;

            // Add new wheel tools
            if (!this._wheelTools.ContainsKey(layoutPage.Name))
                this.AddWheelTool(layoutPage);
        }

        foreach (var item in this._wheelTools)
        {
            var layoutPage = layoutPages.FirstOrDefault(page => page.Name.Equals(item.Key));
            if (layoutPage == null)
                continue;

            if (item.Value == null)
                continue;

            item.Value.UpdateParameters(layoutPage.Parameters);
        }

        if (String.IsNullOrEmpty(this.WheelToolPageName) || !this._wheelTools.ContainsKey(this.WheelToolPageName))
            this.ChangeWheelTool();
    }

    /// <summary>
    /// If the plugin cannot create a tool, the page is left without one. A later UpdateWheelTools
    /// tries again, because the key is still missing.
    /// </summary>
    private void AddWheelTool(ProfileLayoutWheelPage layoutPage)
    {
        WheelTool wheelTool = _evteFen.PluginManager.CreateWheelTool(this.ApplicationProfile.NativePluginName, layoutPage.TemplateName, layoutPage.Parameters, this.ApplicationProfile, this);
        if (wheelTool == null)
            return;

        wheelTool.ExecuteRequest += this.OnWheelToolExecuteRequest;
        wheelTool.DrawRequest += this.OnWheelToolDrawRequest;
        wheelTool.VibrateRequest += this.OnWheelToolVibrateRequest;

        this._wheelTools.Add(layoutPage.Name, wheelTool);
    }

    private void RemoveWheelTool(WheelTool wheelTool)
    {
        // Stops the tool and detaches its events; the caller removes the dictionary entry.
        wheelTool.Stop();
        wheelTool.ExecuteRequest -= this.OnWheelToolExecuteRequest;
        wheelTool.DrawRequest -= this.OnWheelToolDrawRequest;
        wheelTool.VibrateRequest -= this.OnWheelToolVibrateRequest;
    }

    /// <summary>
    /// Returns false without change when there is no wheel or the active page already matches.
    /// Otherwise it stops the old tool and looks up the new page's tool. When there is none, the
    /// page name is cleared so a later call tries again. A found tool gets its lock flag and a
    /// redraw, and is started.
    /// </summary>
    private Boolean ChangeWheelTool()
    {
        if (!this._device.HasWheel)
            return false;

        if (this.WheelToolPageName.EqualsNoCase(this._profileState.WheelPageName))
            return false;

        this.StopWheelTool();

        this.WheelToolPageName = this._profileState.WheelPageName;
        this.WheelTool = this._wheelTools.GetValue(this.WheelToolPageName, null);
        if (this.WheelTool == null)
        {
            this.WheelToolPageName = null;
        }
        else
        {
            this.WheelToolLocked = this.WheelTool.LockOnStart;
            this.RequestDraw(DrawFlags.WheelToolChanged, "OnWheelToolChanged");
            this.WheelTool.Start();
        }

        return this.WheelTool != null;
    }

    private void StopWheelTool()
    {
        // The tool stays in the dictionary; only the active references are cleared.
        if (this.WheelTool != null)
        {
            this.WheelTool.Stop();
            this.WheelTool = null;
            this.WheelToolPageName = null;
        }
    }

    /// <summary>
    /// Tool actions are sent with the tool's value difference as the diff.
    /// </summary>
    private void OnWheelToolExecuteRequest(Object sender, WheelToolExecuteRequestEventArgs e) => this.SendAction(e.ActionName, e.ValueDiff);

    /// <summary>
    /// Any tool draw request redraws the wheel page, with the tool's template name as the reason.
    /// </summary>
    private void OnWheelToolDrawRequest(Object sender, WheelToolDrawRequestEventArgs e) => this.RequestDraw(DrawFlags.WheelPage, (sender as WheelTool)?.TemplateName ?? "WheelTool");

    private void OnWheelToolVibrateRequest(Object sender, WheelToolVibrateRequestEventArgs e) => this.Vibrate(e.WaveformIndex);
}
