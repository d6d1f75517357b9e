/*
 * Extension methods that pull typed values out of a ZalbevanMessageRequest, plus one that reads
 * ZalbevanMessageBase, so handlers do not touch raw parameter names. Most getters pass a
 * Protocol.ParameterNames key to a request helper: the Required variants for mandatory values, or
 * GetParameterString/GetParameterInt32/GetParameterBoolean with a default for optional ones. A few
 * add checks of their own, such as non-empty collections, parseable setting values, device type
 * rules and image decoding. These throw a ZalbevanException, either built here with
 * MissingOrEmptyParameter or returned by request.GetParameterException. No state is kept, so the
 * methods can be called in any order and any number of times on the same request.
 */
namespace EvteFen;
using System;
using System.Collections.Generic;
using System.Linq;

public static class ZalbevanMessageRequestExtensions
{
    /// <summary>
    /// Picks a configuration window from the sender's ClientType rather than from a request
    /// parameter. ToLower uses the current culture, and the ?. lets a null ClientType reach the
    /// default branch as null instead of throwing.
    /// </summary>
    public static ConfigurationWindowType GetConfigurationWindowTypeFromClientType(this ZalbevanMessageBase zalbevanMessage)
    {
        var lowerCaseClientType = zalbevanMessage.ClientType?.ToLower();

        // The switch compares the lowered string, so a ClientTypeNames constant containing any
        // uppercase letter could never match here.
        switch (lowerCaseClientType)
        {
            case ClientTypeNames.ClientTypeNameForWindowsActionEditor:
                {
                    return ConfigurationWindowType.ActionEditorWindow;
                }

            case ClientTypeNames.ClientTypeNameForZalbevanConnect:
                {
                    return ConfigurationWindowType.ZalbevanConnectSettingsWindow;
                }

            default:
                {
                    // A null ClientType appears as an empty value in this warning, because string
                    // concatenation treats null as empty.
                    Tracer.Warning("Invalid ClientType for GetConfigurationWindowTypeFromClientType(), ClientType=" + zalbevanMessage.ClientType + ">");
                    // Unknown clients deliberately get the same window as ZalbevanConnect, so
                    // callers always receive a usable window type.
                    return ConfigurationWindowType.ZalbevanConnectSettingsWindow;
                }
        }
    }

    /// <summary>
    /// Reads the request data as a string dictionary and applies the same non-empty rule as
    /// GetActionParameters.
    /// </summary>
    public static ActionEditorActionParameters GetDataAsActionParameters(this ZalbevanMessageRequest request)
    {
        return GetActionParameters(request.GetDataAsStringDictionary());
    }

    /// <summary>
    /// Public so callers holding a dictionary from elsewhere get the same check. The dictionary is
    /// handed to the ActionEditorActionParameters constructor, and the result's Count decides
    /// whether it is accepted.
    /// </summary>
    public static ActionEditorActionParameters GetActionParameters(Dictionary<string, string> data)
    {
        var actionParameters = new ActionEditorActionParameters(data);

        // An empty result is rejected, so every returned instance holds at least one parameter.
        if (actionParameters.Count == 0)
        {
            throw new ZalbevanException("No action parameters supplied in request, at least one is required", ZalbevanErrorCodes.MissingOrEmptyParameter, null);
        }

        return actionParameters;
    }

    /// <summary>
    /// Passes through whatever GetDataAsArray returns; unlike the package id reader, no null or
    /// empty check is done here.
    /// </summary>
    public static ActionEditorControlState[] GetDataAsActionEditorControlStates(this ZalbevanMessageRequest request)
    {
        return request.GetDataAsArray<ActionEditorControlState>();
    }

    /// <summary>
    /// Returns the request data as package ids after three checks, all reporting
    /// MissingOrEmptyParameter.
    /// </summary>
    public static string[] GetDataAsPackageIdArray(this ZalbevanMessageRequest request)
    {
        var dataAsStringArray = request.GetDataAsStringArray();

        // Null and empty arrays are tested separately but produce the same message, so callers
        // cannot tell the two apart.
        if (dataAsStringArray == null)
        {
            throw new ZalbevanException("No package id(s) supplied in request, at least one is required", ZalbevanErrorCodes.MissingOrEmptyParameter, null);
        }

        if (dataAsStringArray.Length == 0)
        {
            throw new ZalbevanException("No package id(s) supplied in request, at least one is required", ZalbevanErrorCodes.MissingOrEmptyParameter, null);
        }

        // Rejects any null element; for example ["a", null] throws here. Empty strings are not
        // null and pass.
        if (dataAsStringArray.Any(x => x == null))
        {
            throw new ZalbevanException("Request contains null package id, that is not allowed", ZalbevanErrorCodes.MissingOrEmptyParameter, null);
        }

        return dataAsStringArray;
    }

    /// <summary>
    /// Strict form: a missing DeviceType, or one that resolves to DeviceType.None, throws the
    /// exception built for the DeviceType parameter.
    /// </summary>
    public static DeviceType GetDeviceType(this ZalbevanMessageRequest request)
    {
        var deviceType = request.GetDeviceTypeOrNone();

        if (deviceType.IsNone())
        {
            throw request.GetParameterException(Protocol.ParameterNames.DeviceType);
        }

        return deviceType;
    }

    /// <summary>
    /// Accepts None or a single device type. Any other value throws, and the exception names
    /// DeviceTypeSingleOrNone even though the value came from the DeviceType parameter.
    /// </summary>
    public static DeviceType GetSingleDeviceTypeOrNone(this ZalbevanMessageRequest request)
    {
        var deviceType = request.GetDeviceTypeOrNone();

        if (deviceType.IsSingleDeviceOrNone() == false)
        {
            throw request.GetParameterException(Protocol.ParameterNames.DeviceTypeSingleOrNone);
        }

        return deviceType;
    }

    /// <summary>
    /// A missing parameter becomes the string form of DeviceType.None, and ToDeviceType is given
    /// None as its fallback. This is the base for both checked readers above.
    /// </summary>
    public static DeviceType GetDeviceTypeOrNone(this ZalbevanMessageRequest request)
    {
        return request.GetParameterString(Protocol.ParameterNames.DeviceType, DeviceType.None.ToString()).ToDeviceType(DeviceType.None);
    }

    /// <summary>
    /// Lenient overload: a missing parameter passes null to TryParseDeviceType, and any failed
    /// parse returns the caller's default instead of throwing.
    /// </summary>
    public static DeviceType GetDeviceType(this ZalbevanMessageRequest request, DeviceType defaultDeviceType)
    {
        if (request.GetParameterString(Protocol.ParameterNames.DeviceType, null).TryParseDeviceType(out var deviceType) == false)
        {
            return defaultDeviceType;
        }

        return deviceType;
    }

    public static string GetApplicationName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.ApplicationName);
    }

    public static string GetProfileName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.ProfileName);
    }

    public static string GetModeName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.ModeName);
    }

    public static string GetWorkspaceName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.WorkspaceName);
    }

    public static string GetPageName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.PageName);
    }

    /// <summary>
    /// -1 is returned when PageIndex is absent, so callers must handle a negative index.
    /// </summary>
    public static int GetPageIndex(this ZalbevanMessageRequest request)
    {
        return request.GetParameterInt32(Protocol.ParameterNames.PageIndex, -1);
    }

    public static ProfileLayoutWorkspace20PageType GetPageType(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterEnum<ProfileLayoutWorkspace20PageType>(Protocol.ParameterNames.PageType);
    }

    public static int GetControlIndex(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterInt32(Protocol.ParameterNames.ControlIndex);
    }

    public static DeviceControlActionType GetActionType(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterEnum<DeviceControlActionType>(Protocol.ParameterNames.ActionType);
    }

    public static string GetActionName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.ActionName);
    }

    /// <summary>
    /// Wraps the required action name; a missing ActionName fails inside GetActionName before any
    /// ActionString is built.
    /// </summary>
    public static ActionString GetActionString(this ZalbevanMessageRequest request)
    {
        return new ActionString(request.GetActionName());
    }

    public static string GetActionParameter(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.ActionParameter);
    }

    /// <summary>
    /// Optional counterpart of GetActionParameter, read from its own parameter key; null when
    /// absent.
    /// </summary>
    public static string GetOptionalActionParameter(this ZalbevanMessageRequest request)
    {
        return request.GetParameterString(Protocol.ParameterNames.OptionalActionParameter, null);
    }

    /// <summary>
    /// Diff defaults to 0 when absent, as does NumberOfTicks below.
    /// </summary>
    public static int GetDiff(this ZalbevanMessageRequest request)
    {
        return request.GetParameterInt32(Protocol.ParameterNames.Diff, 0);
    }

    public static int GetNumberOfTicks(this ZalbevanMessageRequest request)
    {
        return request.GetParameterInt32(Protocol.ParameterNames.NumberOfTicks, 0);
    }

    public static string GetTemplateName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.TemplateName);
    }

    public static string GetTemplateActionName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.TemplateActionName);
    }

    public static string GetParameterName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.Name);
    }

    public static string GetParameterValue(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.Value);
    }

    public static string GetParameterQuery(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.Query);
    }

    public static string GetMacroName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.MacroName);
    }

    public static string GetDisplayName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.DisplayName);
    }

    public static string GetDescription(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.Description);
    }

    public static string GetPluginName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.PluginName);
    }

    /// <summary>
    /// Reads the required Size parameter as a PluginImageSize and normalises it.
    /// </summary>
    public static PluginImageSize GetImageSize(this ZalbevanMessageRequest request)
    {
        var imageSizeByName = request.GetRequiredParameterEnum<PluginImageSize>(Protocol.ParameterNames.Size);

        switch (imageSizeByName)
        {
            // The only value that is changed: a request for Width40 is served as Width60.
            case PluginImageSize.Width40:
                {
                    return PluginImageSize.Width60;
                }

            // Width256 and Width320 map to themselves, with the same result as the default branch.
            case PluginImageSize.Width256:
                {
                    return PluginImageSize.Width256;
                }

            case PluginImageSize.Width320:
                {
                    return PluginImageSize.Width320;
                }

            default:
                {
                    return imageSizeByName;
                }
        }
    }

    public static int GetWidth(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterInt32(Protocol.ParameterNames.Width);
    }

    public static int GetHeight(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterInt32(Protocol.ParameterNames.Height);
    }

    /// <summary>
    /// When AddBorder is absent, the default is true only for Width40 and false for every other
    /// size.
    /// </summary>
    public static bool GetAddBorder(this ZalbevanMessageRequest request, PluginImageSize imageSize)
    {
        // Border for Width40 by default
        return request.GetParameterBoolean(Protocol.ParameterNames.AddBorder, PluginImageSize.Width40 == imageSize);
    }

    /// <summary>
    /// Decodes a required base64 parameter into a BitmapImage. Any failure, whether a missing
    /// parameter, a bad string or a failed decode, is logged and turned into the exception from
    /// GetParameterException for that parameter.
    /// </summary>
    public static BitmapImage GetImage(this ZalbevanMessageRequest request, string parameterName)
    {
        try
        {
            // A false return is turned into an exception so it goes through the same catch as a
            // thrown error.
            if (BitmapImage.TryCreateFromBase64String(request.GetRequiredParameterString(parameterName), out var image) == false)
            {
                throw new Exception();
            }

            return image;
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, nameof(ZalbevanMessageRequestExtensions) + "." + nameof(GetImage) + ", failed to create image, falling back to default image");
            // The logged exception is replaced, so the caller only sees the parameter exception.
            throw request.GetParameterException(parameterName);
        }
    }

    public static string GetUserName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.UserName);
    }

    public static string GetUserId(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.UserId);
    }

    public static string GetUserDisplayName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.UserDisplayName);
    }

    public static string GetPassword(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.Password);
    }

    public static string GetAccountType(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.AccountType);
    }

    public static string GetAccountId(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.AccountId);
    }

    public static string GetSerialNumber(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.SerialNumber);
    }

    public static string GetFileName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.FileName);
    }

    public static string GetFilePath(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.FilePath);
    }

    public static string GetDirectoryPath(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.DirectoryPath);
    }

    public static string GetProcessOrBundleName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.ProcessOrBundleName);
    }

    public static string GetApplicationDisplayName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.ApplicationDisplayName);
    }

    public static string GetProfileDisplayName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.ProfileDisplayName);
    }

    public static string GetDynamicPageName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.DynamicPageName);
    }

    public static string GetDynamicPagePluginName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.DynamicPagePluginName);
    }

    public static string GetDeviceId(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.DeviceId);
    }

    public static string GetDeviceMcuId(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.DeviceMcuId);
    }

    public static string GetSettingName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.SettingName);
    }

    public static string GetSettingValue(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.SettingValue);
    }

    /// <summary>
    /// Parses the required SettingValue with bool.TryParse. That accepts "true" or "false" in any
    /// letter case, with surrounding whitespace, but "1" or "yes" throw.
    /// </summary>
    public static bool GetSettingValueAsBoolean(this ZalbevanMessageRequest request)
    {
        var valueString = request.GetSettingValue();

        if (bool.TryParse(valueString, out var value) == false)
        {
            // A value that is present but unparseable is still reported as
            // MissingOrEmptyParameter.
            throw new ZalbevanException("Failed to parse '" + valueString + "' as a boolean", ZalbevanErrorCodes.MissingOrEmptyParameter, null);
        }

        return value;
    }

    /// <summary>
    /// int.TryParse uses the current culture. Out-of-range text such as "2147483648" fails the
    /// parse and throws here instead of overflowing.
    /// </summary>
    public static int GetSettingValueAsInt32(this ZalbevanMessageRequest request)
    {
        var valueString = request.GetSettingValue();

        if (int.TryParse(valueString, out var value) == false)
        {
            throw new ZalbevanException("Failed to parse '" + valueString + "' as a 32 bit integer", ZalbevanErrorCodes.MissingOrEmptyParameter, null);
        }

        return value;
    }

    /// <summary>
    /// Optional; null when DefaultValue is absent.
    /// </summary>
    public static string GetDefaultValue(this ZalbevanMessageRequest request)
    {
        return request.GetParameterString(Protocol.ParameterNames.DefaultValue, null);
    }

    public static bool GetEnable(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterBoolean(Protocol.ParameterNames.Enable);
    }

    public static bool GetEnabled(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterBoolean(Protocol.ParameterNames.Enabled);
    }

    /// <summary>
    /// Unlike the other optional strings, Region defaults to an empty string, not null.
    /// </summary>
    public static string GetRegion(this ZalbevanMessageRequest request)
    {
        return request.GetParameterString(Protocol.ParameterNames.Region, string.Empty);
    }

    public static string GetSnapshotId(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.SnapshotId);
    }

    public static string GetOldName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.OldName);
    }

    public static string GetNewName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.NewName);
    }

    public static string GetGroupName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.GroupName);
    }

    /// <summary>
    /// Optional group names return null when absent; the required forms above read other parameter
    /// keys.
    /// </summary>
    public static string GetOptionalGroupName(this ZalbevanMessageRequest request)
    {
        return request.GetParameterString(Protocol.ParameterNames.OptionalGroupName, null);
    }

    public static string GetSuperGroupName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.SuperGroupName);
    }

    public static string GetOptionalSuperGroupName(this ZalbevanMessageRequest request)
    {
        return request.GetParameterString(Protocol.ParameterNames.OptionalSuperGroupName, null);
    }

    /// <summary>
    /// The DeviceMode string is required, and Multitouch is passed to ParseDeviceMode as its
    /// fallback.
    /// </summary>
    public static DeviceMode GetDeviceMode(this ZalbevanMessageRequest request)
    {
        return DeviceModeExtensions.ParseDeviceMode(request.GetRequiredParameterString(Protocol.ParameterNames.DeviceMode), DeviceMode.Multitouch);
    }

    public static string GetActionLibraryName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.LibraryName);
    }

    /// <summary>
    /// The Type text must be recognised by LibraryPackageHelpers; otherwise the exception for the
    /// Type parameter is thrown.
    /// </summary>
    public static LibraryPackageType GetLibraryPackageType(this ZalbevanMessageRequest request)
    {
        if (LibraryPackageHelpers.TryGetLibraryPackageType(request.GetRequiredParameterString(Protocol.ParameterNames.Type), out var type) == false)
        {
            throw request.GetParameterException(Protocol.ParameterNames.Type);
        }

        return type;
    }

    public static string GetLibraryPackageName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.Package);
    }

    /// <summary>
    /// State is optional and returns null when absent.
    /// </summary>
    public static string GetStateName(this ZalbevanMessageRequest request)
    {
        return request.GetParameterString(Protocol.ParameterNames.State, null);
    }

    public static string GetControlName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.ControlName);
    }

    public static string GetControlValue(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.ControlValue);
    }

    public static string GetMetadataName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.MetadataName);
    }

    public static string GetPropertyName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.PropertyName);
    }

    public static string GetPropertyValue(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.PropertyValue);
    }

    public static int GetClicks(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterInt32(Protocol.ParameterNames.Clicks);
    }

    public static string GetLanguage(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.Language);
    }

    /// <summary>
    /// The Operation name is mapped through CopyPasteTempFile.TryParseOperationName; an unknown
    /// name throws the exception for the Operation parameter.
    /// </summary>
    public static ProfileActionCopyPasteOperation GetCopyPasteOperation(this ZalbevanMessageRequest request)
    {
        if (CopyPasteTempFile.TryParseOperationName(request.GetRequiredParameterString(Protocol.ParameterNames.Operation), out var operation) == false)
        {
            throw request.GetParameterException(Protocol.ParameterNames.Operation);
        }

        return operation;
    }

    /// <summary>
    /// Reads the window type from a request parameter. GetConfigurationWindowTypeFromClientType
    /// uses ClientType instead, and TryParseConfigurationWindowType uses ClientId.
    /// </summary>
    public static ConfigurationWindowType GetConfigurationWindowType(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterEnum<ConfigurationWindowType>(Protocol.ParameterNames.ConfigurationWindowType);
    }

    public static string GetBrowserName(this ZalbevanMessageRequest request)
    {
        return request.GetRequiredParameterString(Protocol.ParameterNames.BrowserName);
    }

    /// <summary>
    /// Parses ClientId, not a parameter, and never throws. Enum.TryParse is case-sensitive here and
    /// also accepts numeric text, so "7" returns true even if no member has that value. A null
    /// ClientId returns false.
    /// </summary>
    public static bool TryParseConfigurationWindowType(this ZalbevanMessageRequest request, out ConfigurationWindowType configurationWindowType)
    {
        return Enum.TryParse(request.ClientId, out configurationWindowType);
    }
}
