/*
 * Base class for converters that rewrite an ApplicationProfile in place so it targets the default
 * application and default plugin. A derived class is loaded through DoLoad, which stores the
 * EvteFen instance that GetPlugin and ConvertToDefaultProfile read, and unloaded through DoUnload.
 * Both wrap the overridable Load and Unload, so an exception is logged under the runtime class
 * name and reported as false. ConvertToDefaultProfile retargets the profile, renames its first
 * layout mode, and passes Press actions and macro action lists through TryConvertAction, which
 * rewrites only actions whose parameter begins with two bars.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using Service.Devices.Zalbevan1Devices;

using Layout20 = ProfileLayout20;
using LayoutMode20 = ProfileLayoutMode20;

public abstract class ApplicationProfileConverter
{
    private readonly string name;

    protected string Name => this.name;

    /// <summary>
    /// Null until DoLoad runs, and set even when Load then fails or throws.
    /// </summary>
    protected EvteFen EvteFen { get; private set; }

    protected bool SilentMode { get; private set; }

    /// <summary>
    /// Uses the runtime type name, so log messages name the derived converter rather than this base
    /// class.
    /// </summary>
    public ApplicationProfileConverter()
        => this.name = this.GetType().Name;

    /// <summary>
    /// Stores EvteFen for GetPlugin and ConvertToDefaultProfile, so this must run before either.
    /// Exceptions from Load are logged and give false.
    /// </summary>
    public bool DoLoad(EvteFen evteFen)
    {
        try
        {
            this.EvteFen = evteFen;
            return this.Load();
        }
        catch(Exception exception)
        {
            Tracer.Error("EvteFen: " + this.Name + ".Load failed.", exception);
            return false;
        }
    }

    /// <summary>
    /// Mirrors DoLoad: any exception from Unload is logged and reported as false instead of
    /// propagating.
    /// </summary>
    public bool DoUnload()
    {
        try
        {
            return this.Unload();
        }
        catch (Exception exception)
        {
            Tracer.Error("EvteFen: " + this.Name + ".Unload failed.", exception);
            return false;
        }
    }

    /// <summary>
    /// The base Load and Unload do nothing and report success, so a derived class overrides only
    /// what it needs.
    /// </summary>
    protected virtual bool Load()
        => true;

    protected virtual bool Unload()
        => true;

    /// <summary>
    /// The base reports false, meaning no conversion was done.
    /// </summary>
    protected virtual bool ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, string profileDirectoryPath)
        => false;

    /// <summary>
    /// Gives null rather than throwing when the plugin manager has no plugin of that name.
    /// </summary>
    protected Plugin GetPlugin(string pluginName)
        => this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin) ? plugin : null;

    /// <summary>
    /// Converts the application profile to the default application profile.
    /// No user attention (e.g. prompt) is assumed.
    /// </summary>
    /// <param name="profile">ApplicationProfile to be converted.</param>
    /// <returns>Success = true.</returns>
    protected bool ConvertToDefaultProfile(ApplicationProfile profile)
    {
        // Both type checks run before anything is changed, so a false result leaves the profile
        // untouched.
        if (profile.Layout is not Layout20)
        {
            Tracer.Warning("Layout is not Plugin Service 2.0 (via Plugin 4.0) layout, conversion skipped.");
            return false;
        }
        var profileLayout20 = profile.Layout as Layout20;

        // Only the first layout mode is renamed and converted below; any later modes keep their
        // pages as they are.
        if (profileLayout20.LayoutModes[0] is not LayoutMode20)
        {
            Tracer.Warning("Layout mode is not Plugin Service 2.0 (via Plugin 4.0) layout mode, conversion skipped.");
            return false;
        }
        var modePage = profileLayout20.LayoutModes[0] as LayoutMode20;

        // Matches the default mode name case-insensitively and replaces it with a single "Default".
        void ConvertMacro(ApplicationProfileMacro macroCommand)
        {
            if (macroCommand.SupportedModes.ContainsNoCase(ServiceStrings.DefaultModeName))
            {
                macroCommand.SupportedModes.RemoveNoCase(ServiceStrings.DefaultModeName);
                macroCommand.SupportedModes.Add("Default");
            }
        }

        void ConvertActions(List<string> actionStrings)
        {
            if (actionStrings == null)
            {
                return;
            }

            for (var actionIndex = 0; actionIndex < actionStrings.Count; ++actionIndex)
            {
                if (TryConvertAction(actionStrings[actionIndex], out var globalActionName) == false)
                {
                    continue;
                }

                actionStrings[actionIndex] = globalActionName;
            }
        }

        profile.ApplicationName = this.EvteFen.ProfileManager.GetDefaultApplicationName();
        // The old native plugin name is read before it is overwritten so it can be kept as an
        // additional plugin.
        var pluginName = profile.NativePluginName;
        profile.NativePluginName = ServiceStrings.GetDefaultPluginName();

        // Example: native plugin "P" with an empty additional list ends with the default plugin as
        // native and additional = ["P"]; a null or empty old name adds nothing.
        if (pluginName.IsNullOrEmpty() == false)
        {
            if (profile.AdditionalNativePluginNames.ContainsNoCase(pluginName) == false)
            {
                profile.AdditionalNativePluginNames.Add(pluginName);
            }
        }

        // If the default plugin was already listed as additional, it is removed so it appears only
        // as the native plugin.
        if (profile.AdditionalNativePluginNames.ContainsNoCase(profile.NativePluginName))
        {
            profile.AdditionalNativePluginNames.RemoveNoCase(profile.NativePluginName);
        }

        modePage.ModeName = "Default";

        // Square and round pages hang off the layout itself, while touch and encoder pages come
        // from the first mode.
        ConvertPageActions(profileLayout20.SquarePage);
        ConvertPageActions(profileLayout20.RoundPage);

        foreach (var modeButtonsPage in modePage.TouchPages)
        {
            ConvertPageActions(modeButtonsPage);
        }
        foreach (var modeEncodersPage in modePage.EncoderPages)
        {
            ConvertPageActions(modeEncodersPage);
        }

        foreach (var macroCommand in profile.MacroCommands)
        {
            ConvertMacro(macroCommand);

            // Single commands hold one action list and multi-commands one per state; any other
            // macro kind only gets its modes converted.
            switch(macroCommand)
            {
                case ApplicationProfileMacroCommand command:
                    ConvertActions(command.Actions);
                    break;

                case ApplicationProfileMacroMultiCommand multiCommand:
                    foreach (var state in multiCommand.States)
                    {
                        ConvertActions(state.Actions);
                    }
                    break;
            }
        }

        foreach (var macroAdjustment in profile.MacroAdjustments)
        {
            ConvertMacro(macroAdjustment);

            // ConvertActions skips null lists, so an adjustment may lack any of these four.
            ConvertActions(macroAdjustment.ActionsBefore);
            ConvertActions(macroAdjustment.ActionsLeft);
            ConvertActions(macroAdjustment.ActionsRight);
            ConvertActions(macroAdjustment.ActionsReset);
        }

        // The timestamp changes only on success; nothing here saves the profile.
        profile.LastModifiedTimeUtc = DateTime.UtcNow;
        return true;
    }

    private bool UpdateConversionHistory(ApplicationProfile profile)
    {
        var text = profile.ConversionHistory ?? "";
        text += $"{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss EEE")} -> " +
                $"{this.Name} -> {Helpers.ZalbevanSoftwareVersion}{Environment.NewLine}";
        profile.ConversionHistory = text;
        return true;
    }

    /// <summary>
    /// Only the Press action of each control is considered; controls without one are skipped, and
    /// actions TryConvertAction rejects stay as they were.
    /// </summary>
    internal static void ConvertPageActions<T>(ProfileLayoutPage<T> layoutPage)
        where T : ProfileLayoutControl
    {
        foreach (var control in layoutPage.Controls)
        {
            var buttonFromServiceActionString = control.GetAction(DeviceControlActionType.Press);
            if (buttonFromServiceActionString == null)
            {
                continue;
            }

            if (TryConvertAction(buttonFromServiceActionString, out var buttonNewActionString))
            {
                control.SetAction(DeviceControlActionType.Press, buttonNewActionString);
            }
        }
    }

    internal static void ConvertMacroModes(ApplicationProfileMacro macroCommand)
    {
        if (macroCommand.SupportedModes.ContainsNoCase(ServiceStrings.DefaultModeName))
        {
            macroCommand.SupportedModes.RemoveNoCase(ServiceStrings.DefaultModeName);
            macroCommand.SupportedModes.Add("Default");
        }
    }

    /// <summary>
    /// Replaces in place each entry that TryConvertAction accepts; a null list is ignored.
    /// </summary>
    internal static void ConvertActionList(List<string> actionStrings)
    {
        if (actionStrings == null)
        {
            return;
        }

        for (var i = 0; i < actionStrings.Count; ++i)
        {
            if (TryConvertAction(actionStrings[i], out var actionNewString))
            {
                actionStrings[i] = actionNewString;
            }
        }
    }

    /// <summary>
    /// Gives false with a null target unless the action has a parameter starting with "||". On
    /// success the plugin and action names are kept and the parameter becomes
    /// "||RearrangeToActions|" plus the old parameter minus its first five characters, so
    /// "||abcXYZ" becomes "||RearrangeToActions|XYZ".
    /// </summary>
    internal static bool TryConvertAction(string source, out string target)
    {
        var action = new ActionString(source);
        if (action.HasParameter == false)
        {
            target = null;
            return false;
        }

        if (action.ActionParameter.StartsWithNoCase("||") == false)
        {
            target = null;
            return false;
        }

        var actionParameter = "||RearrangeToActions|" + action.ActionParameter.Substring(5);
        target = ActionString.ToString(action.PluginName, action.ActionName, actionParameter);
        return true;
    }
}
