/*
 * Gathers action symbol icons for a profile's plugins as base64 strings keyed by full action name.
 * The plugin list starts with the generic and default plugin names, then adds the profile's native
 * plugin and the additional plugins for its device type, skipping case-insensitive duplicates.
 * EnumeratePluginActionSymbols walks each plugin's actions and yields one entry per action
 * parameter, or a single entry when there are none, holding a black-recolored vector icon or null.
 * The plain variant fills null icons with a default symbol, while the unique variant skips them
 * and maps names to a hash shared by identical icons.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal static class ProfileSymbolExtensions
    {
        private class ActionSymbolEntry
        {
            public String ActionName { get; }

            public String ActionSymbol { get; }

            public ActionSymbolEntry(String name, String symbol)
            {
                this.ActionName = name;
                this.ActionSymbol = symbol;
            }
        }

        public static String[] GetProfilePluginNames(this ApplicationProfile profile, PluginManager pluginManager)
        {
            var pluginNames = new List<String>() { CommonStrings.GenericPluginName, ServiceStrings.GetDefaultPluginName() };
            // An empty or null native name is skipped, so only real plugin names reach the lookup.
            if (String.IsNullOrEmpty(profile.NativePluginName) == false)
            {
                pluginNames.AddUniqueNoCase(profile.NativePluginName);
            }
            var additionalPluginNames = pluginManager.GetAdditionalPluginNames(profile.DeviceType);
            pluginNames.AddRangeUniqueNoCase(additionalPluginNames);
            return pluginNames.ToArray();
        }

        public static Boolean GetActionSymbolsBase64Strings(this ApplicationProfile profile, PluginManager pluginManager, out DictionaryNoCase<String> symbols)
        {
            // The inner result is discarded and true is returned; symbols is always a newly
            // created dictionary.
            _ = GetActionSymbolsBase64Strings(profile.GetProfilePluginNames(pluginManager), pluginManager, out symbols);
            return true;
        }

        public static Boolean GetUniqueActionSymbolsBase64Strings(this ApplicationProfile profile, PluginManager pluginManager, out DictionaryNoCase<UInt64> symbols, out Dictionary<UInt64, String> symbolValues) 
            => GetUniqueActionSymbolsBase64Strings(profile.GetProfilePluginNames(pluginManager), pluginManager, out symbols, out symbolValues);

        public static Boolean GetActionSymbolsBase64Strings(String[] pluginNames, PluginManager pluginManager, out DictionaryNoCase<String> symbols)
        {
            symbols = new DictionaryNoCase<String>();
            foreach (var plugin in pluginManager.EnumeratePlugins(pluginNames))
            { 
                foreach (var pluginActionSymbol in EnumeratePluginActionSymbols(plugin))
                {
                    // Entries are assigned through the indexer, so a later plugin's entry replaces
                    // an earlier one with the same full action name.
                    symbols[pluginActionSymbol.ActionName] = pluginActionSymbol.ActionSymbol ?? PluginActionSymbols.DefaultActionSymbolBase64;
                }
            }
            return true;
        }

        // -----------------------------------------------------------------------------
        public static Boolean GetUniqueActionSymbolsBase64Strings(String[] pluginNames, PluginManager pluginManager, out DictionaryNoCase<UInt64> symbols, out Dictionary<UInt64, String> symbolValues)
        {
            // Equal base64 icons give the same hash, so symbolValues keeps each distinct icon once
            // while several names can point to it; actions without an icon appear in neither
            // dictionary.
            symbols = new DictionaryNoCase<UInt64>();
            symbolValues = new Dictionary<UInt64, String>();
            foreach (var plugin in pluginManager.EnumeratePlugins(pluginNames))
            {
                foreach (var pluginActionSymbol in EnumeratePluginActionSymbols(plugin))
                {
                    var symbolValue = pluginActionSymbol.ActionSymbol;
                    if (symbolValue == null)
                    {
                        continue;
                    }
                    var symbol = symbolValue.GetKnuthHash();
                    symbols[pluginActionSymbol.ActionName] = symbol;
                    symbolValues[symbol] = symbolValue;
                }
            }
            return true;
        }

        /// <summary>
        /// As an iterator this runs lazily, only when enumerated, and a null plugin yields nothing.
        /// </summary>
        private static IEnumerable<ActionSymbolEntry> EnumeratePluginActionSymbols(Plugin plugin)
        {
            if (plugin == null)
            {
                yield break;
            }
            foreach (var action in plugin.EnumerateActions())
            {
                var actionName = action.Name;
                if (!action.HasParameter)
                {
                    yield return CreateActionSymbolEntry(actionName, null);
                    continue;
                }
                var actionParameters = plugin.GetActionParameters(actionName, DeviceType.All);
                // An action that reports parameters but returns none still yields one entry with a
                // null parameter name, so it is not lost.
                if (actionParameters == null || actionParameters.Length == 0)
                {
                    yield return CreateActionSymbolEntry(actionName, null);
                    continue;
                }
                foreach (var actionParameter in actionParameters)
                {
                    yield return CreateActionSymbolEntry(actionName, actionParameter.Name);
                }
            }

            // Local function capturing plugin; the full name combines the plugin name, action name
            // and optional parameter name.
            ActionSymbolEntry CreateActionSymbolEntry(String name, String parameterName)
            {
                var fullActionName = ActionString.ToString(plugin.Name, name, parameterName);
                var bitmap = default(BitmapImage);
                // Only vector bitmaps are used: a missing symbol, a raster bitmap or a failed load
                // all fall through to a null symbol, which the callers replace or skip.
                if (plugin.PluginPackage.TryGetActionSymbolBitmap(name, parameterName, ref bitmap) == true && bitmap.IsVectorImage)
                {
                    var icon = new VectorImage();
                    if (icon.Load(bitmap /* No default image */))
                    {
                        icon.ReplaceForegroundColor(BitmapColor.Black);
                        return new ActionSymbolEntry(fullActionName, icon.ToBase64String());
                    }
                }
                return new ActionSymbolEntry(fullActionName, null);
            }
        }

        // -----------------------------------------------------------------------------
        public static Boolean TryGetVirtualAdjustmentFromApplicationProfileAdjustment(this ApplicationProfile profile, String actionName, out String commandOrAdjustmentTemplate, out Int32 clickRateLimit)
        {
            var profileCommandOrAdjustment = default(ApplicationProfileAction);
            var profileAdjustment = default(ApplicationProfileAdjustment);
            var profileAction = new ActionString(actionName);
            // Succeeds only for a profile action that is an adjustment with no action parameters
            // and whose template is a virtual plugin action; then the template name and click rate
            // limit are returned.
            if (ServiceStrings.IsProfileAction(profileAction) == true && profile.TryGetProfileAction(profileAction, out profileCommandOrAdjustment) == true)
            {
                profileAdjustment = profileCommandOrAdjustment as ApplicationProfileAdjustment;
                if (profileAdjustment != null && profileCommandOrAdjustment.ActionParameters == null
                    && new ActionString(profileCommandOrAdjustment.TemplateActionName).IsVirtualPluginAction())
                {
                    commandOrAdjustmentTemplate = profileCommandOrAdjustment.TemplateActionName;
                    clickRateLimit = profileAdjustment.ClickRateLimit;
                    return true;
                }
            }
            // On failure the input name passes through unchanged and clickRateLimit is -1, so
            // callers receive usable outputs either way.
            commandOrAdjustmentTemplate = actionName;
            clickRateLimit = -1;
            return false;
        }
    }
}
