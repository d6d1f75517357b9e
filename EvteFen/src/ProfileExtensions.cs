/*
 * Extension helpers on ApplicationProfile that gather the plugins a profile uses, collect action
 * symbol images as base64 strings, map profile adjustments back to virtual plugin actions, and
 * build mode lists from the profile layout. The symbol methods take a list of plugin names and
 * walk each plugin's actions through EnumeratePluginActionSymbols. That method yields one entry
 * per action, or one per parameter, and PluginActionSymbolBase64Strings builds each entry. The
 * results go into case-insensitive dictionaries keyed by the full action string, so a repeated key
 * keeps the last value written.
 */
using System.Collections.Generic;
using System.Linq;
using Zalbevan;
using EvteFen;

static class ProfileExtensions {
    public static string[]       GetProfilePluginNames(this ApplicationProfile profile, PluginManager pluginManager) {
        // The list starts with the generic and default plugin names. The native plugin name comes
        // next, if it is set, and then the additional names for the profile's device type.
        var pluginNames = new List<string> {CommonStrings.GenericPluginName, ServiceStrings.GetDefaultPluginName()};
        if (!string.IsNullOrEmpty(profile.NativePluginName)) {
            pluginNames.AddUniqueNoCase(profile.NativePluginName);
        }
        var additionalPluginNames = pluginManager.GetAdditionalPluginNames(profile.DeviceType);
        pluginNames.AddRangeUniqueNoCase(additionalPluginNames);
        return pluginNames.ToArray();
    }
    public static bool           GetActionSymbolsBase64Strings(this ApplicationProfile profile, PluginManager pluginManager, out DictionaryNoCase<string> actionSymbols) {
        // The inner call also returns true, so its result is ignored and this overload returns
        // true as well.
        GetActionSymbolsBase64Strings(GetProfilePluginNames(profile, pluginManager), pluginManager, out actionSymbols);
        return true;
    }
    public static bool           GetUniqueActionSymbolsBase64Strings(this ApplicationProfile profile, PluginManager pluginManager, out DictionaryNoCase<ulong> actionSymbolHashes, out Dictionary<ulong, string> symbolsByHash) {
        return GetUniqueActionSymbolsBase64Strings(GetProfilePluginNames(profile, pluginManager), pluginManager, out actionSymbolHashes, out symbolsByHash);
    }
    public static bool           GetActionSymbolsBase64Strings(string[] pluginNames, PluginManager pluginManager, out DictionaryNoCase<string> actionSymbols) {
        actionSymbols = new DictionaryNoCase<string>();
        foreach (var plugin in pluginManager.EnumeratePlugins(pluginNames)) {
            foreach (var entry in EnumeratePluginActionSymbols(plugin)) {
                // An action without a vector symbol still gets an entry, filled with the default
                // symbol.
                actionSymbols[entry.ActionName] = entry.ActionSymbol ?? PluginActionSymbols.DefaultActionSymbolBase64;
            }
        }
        return true;
    }
    public static bool           GetUniqueActionSymbolsBase64Strings(string[] pluginNames, PluginManager pluginManager, out DictionaryNoCase<ulong> actionSymbolHashes, out Dictionary<ulong, string> symbolsByHash) {
        actionSymbolHashes = new DictionaryNoCase<ulong>();
        symbolsByHash = new Dictionary<ulong, string>();
        foreach (var plugin in pluginManager.EnumeratePlugins(pluginNames)) {
            foreach (var entry in EnumeratePluginActionSymbols(plugin)) {
                var symbol = entry.ActionSymbol;
                // Unlike the overload above, actions without a symbol are skipped, so they get no
                // hash entry.
                if (symbol == null) continue;
                // Equal symbol strings give equal hashes, so symbolsByHash keeps one copy of each
                // image while several action names point at it.
                var hash = symbol.GetKnuthHash();
                actionSymbolHashes[entry.ActionName] = hash;
                symbolsByHash[hash] = symbol;
            }
        }
        return true;
    }
    private static IEnumerable<ActionSymbolEntry> EnumeratePluginActionSymbols(Plugin plugin) {
        // A null plugin yields nothing.
        if (plugin == null) yield break;
        foreach (var action in plugin.EnumerateActions()) {
            var actionName = action.Name;
            // An action with parameters yields one entry per parameter. If the parameter list is
            // null or empty, it yields a single entry with a null parameter, the same as an action
            // without parameters.
            if (action.HasParameter) {
                var parameters = plugin.GetActionParameters(actionName, DeviceType.All);
                if (parameters != null && parameters.Length > 0) {
                    foreach (var parameter in parameters) {
                        yield return PluginActionSymbolBase64Strings(plugin, actionName, parameter.Name);
                    }
                } else {
                    yield return PluginActionSymbolBase64Strings(plugin, actionName, null);
                }
            } else {
                yield return PluginActionSymbolBase64Strings(plugin, actionName, null);
            }
        }
    }
    public static bool           TryGetVirtualAdjustmentFromApplicationProfileAdjustment(this ApplicationProfile profile, string actionName, out string templateActionName, out int clickRateLimit) {
        var actionString = new ActionString(actionName);
        // Every condition must hold: the name is a profile action, the profile knows it, it is an
        // adjustment, it has no parameters, and its template is a virtual plugin action.
        if (ServiceStrings.IsProfileAction(actionString) && profile.TryGetProfileAction(actionString, out var profileAction) && profileAction is ApplicationProfileAdjustment adjustment && profileAction.ActionParameters == null && new ActionString(profileAction.TemplateActionName).IsVirtualPluginAction()) {
            templateActionName = profileAction.TemplateActionName;
            clickRateLimit = adjustment.ClickRateLimit;
            return true;
        }
        // On failure the input name is returned unchanged, with -1 as the click rate limit.
        templateActionName = actionName;
        clickRateLimit = -1;
        return false;
    }
    public static ApplicationMode[] GetApplicationModes(this ApplicationProfile profile) {
        // A null profile still yields one default mode, so callers always get a non-empty array.
        if (profile == null) return new ApplicationMode[1] {new ApplicationMode()};
        return profile.Layout.LayoutModes.Select(mode => new ApplicationMode(mode.ModeName, mode.ParentModeName, mode.ModeName)).ToArray();
    }
    public static PluginMode[]    GetPluginModes(this ApplicationProfile profile) {
        if (profile == null || !profile.HasNativePlugin) return null;
        var nativePluginName = profile.NativePluginName;
        var layoutModes = profile.Layout.LayoutModes;
        var pluginModes = new DictionaryNoCase<PluginMode>();
        // Each plugin mode belongs to the native plugin and uses the layout mode name for both of
        // its name arguments.
        PluginMode CreatePluginMode(ProfileLayoutMode mode) => new PluginMode(nativePluginName, mode.ModeName, mode.ModeName, "", true, null, null);
        // Top-level modes are added first, so submodes can find them. ToDictionary throws if two
        // top-level modes share a name.
        pluginModes.AddRange(layoutModes.Where(mode => mode.ParentModeName == null).ToDictionary(mode => mode.ModeName, mode => CreatePluginMode(mode)));
        foreach (var subMode in layoutModes.Where(mode => mode.ParentModeName != null)) {
            var pluginMode = CreatePluginMode(subMode);
            // A parent is looked up only among entries already in pluginModes. A submode whose
            // parent is missing there is kept as a top-level entry under its own name.
            if (pluginModes.TryGetValue(subMode.ParentModeName, out var parentMode)) {
                parentMode.AddSubMode(pluginMode);
            } else {
                pluginModes[subMode.ModeName] = pluginMode;
            }
        }
        // An empty result comes back as null rather than as an empty array.
        return pluginModes.Count > 0 ? pluginModes.Values.ToArray() : null;
    }
    private static ActionSymbolEntry PluginActionSymbolBase64Strings(Plugin plugin, string actionName, string parameterName) {
        // The key combines the plugin, action and parameter names, so each parameter gets its own
        // entry.
        var actionString = ActionString.ToString(plugin.Name, actionName, parameterName);
        BitmapImage bitmap = null;
        // Only vector images are converted. Any other image, or a missing one, leaves the symbol
        // null.
        if (plugin.PluginPackage.TryGetActionSymbolBitmap(actionName, parameterName, ref bitmap) && bitmap.IsVectorImage) {
            var vectorImage = new VectorImage();
            if (vectorImage.Load(bitmap)) {
                // The foreground is recoloured to black before encoding.
                vectorImage.ReplaceForegroundColor(BitmapColor.Black);
                return new ActionSymbolEntry(actionString, vectorImage.ToBase64String());
            }
        }
        return new ActionSymbolEntry(actionString, null);
    }
    /// <summary>
    /// Read-only pair of an action string and its base64 symbol, which may be null.
    /// </summary>
    private class ActionSymbolEntry {
        private readonly string actionName;
        private readonly string actionSymbol;
        public string ActionName => actionName;
        public string ActionSymbol => actionSymbol;
        public ActionSymbolEntry(string actionName, string actionSymbol) {
            this.actionName = actionName;
            this.actionSymbol = actionSymbol;
        }
    }
}
