/*
 * Writes a profile's extra plugin names to AdvancedInfo.json in the metadata directory of the
 * profile folder. The layout's used plugin names, minus the generic and the Windows and Mac
 * default ones, are serialized, and the serializer's result is returned.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Zalbevan;
using EvteFen;

internal sealed class ProfileMetadataWriter
{
    private const String FileName = "AdvancedInfo.json";

    public List<String> AdditionalPluginNames { get; set; }

    private ProfileMetadataWriter()
    {
    }

    public static Boolean Save(ApplicationProfile profile, String profileFolderPath)
    {
        var pluginNames = profile.Layout.GetUsedPluginNames();
        // List.Remove drops only the first match, so a repeated name would stay in the list.
        pluginNames.Remove(CommonStrings.GenericPluginName);
        pluginNames.Remove(ServiceStrings.DefaultPluginNameWin);
        pluginNames.Remove(ServiceStrings.DefaultPluginNameMac);
        var info = new ProfileMetadataWriter();
        info.AdditionalPluginNames = pluginNames;
        var filePath = Path.Combine(profileFolderPath, LibraryPackageMetadata.MetadataDirectoryName, ProfileMetadataWriter.FileName);
        return JsonHelpers.SerializeAnyObjectToFile(info, filePath);
    }
}
