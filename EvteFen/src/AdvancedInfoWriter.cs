/*
 * Collects the plugin names a profile's layout uses, drops the generic and default platform plugin
 * names, and serializes what remains as JSON into the package metadata folder of a directory being
 * packed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalbevan;
using EvteFen;

internal sealed class AdvancedInfoWriter
{
    private const String FileName = "AdvancedInfo.json";

    private List<String> additionalPluginNames;

    public List<String> AdditionalPluginNames
    {
        get { return this.additionalPluginNames; }
        set { this.additionalPluginNames = value; }
    }

    private AdvancedInfoWriter()
    {
    }

    /// <summary>
    /// Returns the JSON helper's result; the file goes to directoryPath, then the metadata
    /// directory name, then AdvancedInfo.json.
    /// </summary>
    public static Boolean Save(ApplicationProfile profile, String directoryPath)
    {
        var pluginNames = profile.Layout.GetUsedPluginNames();
        pluginNames.Remove(CommonStrings.GenericPluginName);
        pluginNames.Remove(ServiceStrings.DefaultPluginNameMac);
        pluginNames.Remove(ServiceStrings.DefaultPluginNameWin);

        var advancedInfo = new AdvancedInfoWriter();
        advancedInfo.AdditionalPluginNames = pluginNames;
        var filePath = Path.Combine(directoryPath, LibraryPackageMetadata.MetadataDirectoryName, AdvancedInfoWriter.FileName);
        return JsonHelpers.SerializeAnyObjectToFile(advancedInfo, filePath);
    }
}
