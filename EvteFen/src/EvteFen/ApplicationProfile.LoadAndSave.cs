namespace EvteFen;

using System;

/// <summary>
/// The members of the application profile that this copy (ApplicationProfiles.cs) calls and the other
/// copy (ApplicationProfile.cs) has in another form: the profile file's name, the repairs made to a
/// profile's text before it is read, loading a profile archive from a plugin package, and writing the
/// profile as JSON. The texts the repairs replace are hidden values of the obfuscated build (see
/// stubs/HiddenValues): with the stand-in there is nothing to replace.
/// </summary>
public partial class ApplicationProfile
{
    private const String ProfileInfoFileName = ApplicationProfileInfo.ProfileFileName;

    /// <summary>The tag of the generic plugin in the actions of older profiles (a hidden value).</summary>
    private static readonly String ProfileActionGenericPluginTag = StringResources.Lookup(57173);

    /// <summary>Renames the profile's older element names to the current ones (the pairs are hidden values).</summary>
    public static void FixFeature53414(ref String json)
    {
        json = json.ReplaceExactly(StringResources.Lookup(44978), StringResources.Lookup(44643))
            .ReplaceExactly(StringResources.Lookup(44662), StringResources.Lookup(44571))
            .ReplaceExactly(StringResources.Lookup(44580), StringResources.Lookup(44747));
    }

    /// <summary>A profile archive found in the plugin's package directory.</summary>
    private static Boolean TryLoadFromNativePluginPackage(Plugin plugin, DeviceType deviceType, String profileArchiveFilePath, out ApplicationProfile applicationProfile, out SupportedApplicationInfo applicationInfo)
    {
        Tracer.Trace($"TryLoadFromNativePluginPackage: Loading profile archive '{profileArchiveFilePath}' for device type {deviceType} from plugin {plugin?.Name}.");
        return TryLoadFromArchive(profileArchiveFilePath, deviceType, out applicationProfile, out applicationInfo);
    }

    /// <summary>With the type names of its abstract members (the layout and its pages), as the reader (CamelCaseSettings) binds them.</summary>
    private Boolean SerializeObjectToFile(String filePath) => JsonHelpers.SerializeAnyObjectToFile(this, filePath);
}
