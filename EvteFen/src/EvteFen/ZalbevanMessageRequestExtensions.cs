/*
 * Extension methods that pull typed, checked values out of Zalbevan request messages for the
 * handlers that process them. Each getter reads one parameter whose key comes from StringResources
 * by index. It then returns the value, substitutes a default, or throws. Required readers go
 * through GetRequiredParameter*, and optional ones pass a default to GetParameter*. Several
 * getters build on others: GetDeviceType builds on GetDeviceTypeOrNone, GetExistingFilePath on
 * GetFilePath, and the setting converters on GetSettingValue, so a missing parameter fails in the
 * inner call first. The methods keep no state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EvteFen
{
    public static class ZalbevanMessageRequestExtensions
    {
        /// <summary>
        /// Maps the message's ClientType to a configuration window type. Only two resource strings
        /// are recognised, and anything else falls back to the same type as the second match.
        /// </summary>
        public static ConfigurationWindowType GetConfigurationWindowTypeFromClientType(this ZalbevanMessageBase zalbevanMessage)
        {
            // The null-conditional call turns a null ClientType into null instead of throwing.
            // ToLower uses the current culture, and the case guards compare with ordinal equality,
            // so a resource string containing upper-case letters could never match.
            switch (zalbevanMessage.ClientType?.ToLower())
            {
                case var clientType when clientType == StringResources.GetString(943):
                    return (ConfigurationWindowType)NumericConstants.azw(1);
                case var clientType when clientType == StringResources.GetString(991):
                    return (ConfigurationWindowType)NumericConstants.azw(9);
                default:
                    {
                        // The warning logs the ClientType as it was received, not the lowercased
                        // value that was compared.
                        Tracer.Warning(StringResources.GetString(933) + zalbevanMessage.ClientType + StringResources.GetString(910));
                        return (ConfigurationWindowType)NumericConstants.azw(9);
                    }
            }
        }

        /// <summary>
        /// Converts the request data to a string dictionary and hands it to GetActionParameters, so
        /// an empty payload fails the same way as an empty dictionary.
        /// </summary>
        public static ActionEditorActionParameters GetDataAsActionParameters(this ZalbevanMessageRequest request)
        {
            return ZalbevanMessageRequestExtensions.GetActionParameters(request.GetDataAsStringDictionary());
        }

        /// <summary>
        /// Usable without a request. It wraps the dictionary and rejects the result when it holds
        /// no entries, so callers never receive an empty parameter set.
        /// </summary>
        public static ActionEditorActionParameters GetActionParameters(Dictionary<String, String> data)
        {
            var requestData = new ActionEditorActionParameters(data);
            if (requestData.Count != 0)
            {
                return requestData;
            }
            // Uses the error code cast from azw(159), the same code the array and setting checks
            // below use for bad input.
            throw new ZalbevanException(StringResources.GetString(908), (ZalbevanErrorCodes)NumericConstants.azw(159), null);
        }

        public static ActionEditorControlState[] GetDataAsActionEditorControlStates(this ZalbevanMessageRequest request)
        {
            return request.GetDataAsArray<ActionEditorControlState>();
        }

        /// <summary>
        /// Rejects three cases, in this order: a missing array, an empty array, and an array
        /// holding any null element. Empty strings inside the array are not checked and pass
        /// through.
        /// </summary>
        public static String[] GetDataAsNonEmptyStringArray(this ZalbevanMessageRequest request)
        {
            var strings = request.GetDataAsStringArray();
            switch (strings)
            {
                // The null case shares its body with the empty-array case, so both produce the
                // same message. A null array never reaches the element scan.
                case null:
                case String[] when strings.Length == 0:
                    throw new ZalbevanException(StringResources.GetString(879), (ZalbevanErrorCodes)NumericConstants.azw(159), null);
                // Any scans the whole array only when nothing earlier matched. A single null
                // anywhere, for example { "a", null }, selects this message.
                case String[] when strings.Any(item => item == null):
                    throw new ZalbevanException(StringResources.GetString(842), (ZalbevanErrorCodes)NumericConstants.azw(159), null);
                default:
                    return strings;
            }
        }

        /// <summary>
        /// Same checks and order as GetDataAsNonEmptyStringArray, but with different messages. It
        /// does not check what the package ids look like.
        /// </summary>
        public static String[] GetDataAsPackageIdArray(this ZalbevanMessageRequest request)
        {
            var strings = request.GetDataAsStringArray();
            switch (strings)
            {
                case null:
                case String[] when strings.Length == 0:
                    throw new ZalbevanException(StringResources.GetString(635), (ZalbevanErrorCodes)NumericConstants.azw(159), null);
                case String[] when strings.Any(item => item == null):
                    throw new ZalbevanException(StringResources.GetString(558), (ZalbevanErrorCodes)NumericConstants.azw(159), null);
                default:
                    return strings;
            }
        }

        /// <summary>
        /// Requires an explicit device type. The value GetDeviceTypeOrNone returns for an absent
        /// parameter counts as none and is rejected through GetParameterException.
        /// </summary>
        public static DeviceType GetDeviceType(this ZalbevanMessageRequest request)
        {
            DeviceType deviceType = request.GetDeviceTypeOrNone();
            if (!deviceType.IsNone())
            {
                return deviceType;
            }
            throw request.GetParameterException(StringResources.GetString(506));
        }

        /// <summary>
        /// Unlike GetDeviceType, this accepts none. It rejects any value that IsSingleDeviceOrNone
        /// refuses.
        /// </summary>
        public static DeviceType GetSingleDeviceTypeOrNone(this ZalbevanMessageRequest request)
        {
            DeviceType deviceType = request.GetDeviceTypeOrNone();
            if (!deviceType.IsSingleDeviceOrNone())
                throw request.GetParameterException(StringResources.GetString(1848));
            return deviceType;
        }

        public static DeviceType GetDeviceTypeOrNone(this ZalbevanMessageRequest request)
        {
            // When the parameter is absent, the default is the string form of the DeviceType cast
            // from azw(0). That same value is the parse fallback, so a missing parameter and an
            // unparsable one both give that type.
            return request.GetParameterString(StringResources.GetString(1822), ((DeviceType)NumericConstants.azw(0)).ToString()).ToDeviceType((DeviceType)NumericConstants.azw(0));
        }

        /// <summary>
        /// The caller chooses the fallback. If TryParseDeviceType fails, defaultDeviceType is
        /// returned instead of throwing.
        /// </summary>
        public static DeviceType GetDeviceType(
          this ZalbevanMessageRequest request,
          DeviceType defaultDeviceType)
        {
            DeviceType result = default;
            // The key here is a literal string, not a resource index. An absent parameter arrives
            // as an empty string, and whether that parses is left to TryParseDeviceType.
            return !request.GetParameterString("deviceType", "").TryParseDeviceType(out result) ? defaultDeviceType : result;
        }

        public static String GetApplicationName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(1026));
        }

        /// <summary>
        /// Optional readers pass null as the default, so callers must handle an absent value
        /// themselves.
        /// </summary>
        public static String GetOptionalApplicationName(this ZalbevanMessageRequest request)
        {
            return request.GetParameterString(StringResources.GetString(1042), null);
        }

        public static String GetProfileName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(31419));
        }

        public static String GetOptionalProfileName(this ZalbevanMessageRequest request)
        {
            return request.GetParameterString(StringResources.GetString(31415), null);
        }

        public static String GetModeName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(31185));
        }

        public static String GetWorkspaceName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(31144));
        }

        public static String GetPageName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(30877));
        }

        public static Int32 GetPageIndex(this ZalbevanMessageRequest request)
        {
            // Returns -1 when the parameter is absent, so callers can tell a missing index from
            // index 0.
            return request.GetParameterInt32(StringResources.GetString(32418), -1);
        }

        public static ProfileLayoutWorkspace20PageType GetPageType(this ZalbevanMessageRequest request)
        {
            // The enum getters leave parsing to GetRequiredParameterEnum. These helpers add no
            // range check beyond what that call does.
            return request.GetRequiredParameterEnum<ProfileLayoutWorkspace20PageType>(StringResources.GetString(31972));
        }

        public static Int32 GetControlIndex(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterInt32(StringResources.GetString(31987));
        }

        public static DeviceControlActionType GetActionType(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterEnum<DeviceControlActionType>(StringResources.GetString(31745));
        }

        public static String GetActionName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(31774));
        }

        /// <summary>
        /// Wraps GetActionName, so a missing action name throws before any ActionString is built.
        /// </summary>
        public static ActionString GetActionString(this ZalbevanMessageRequest request)
        {
            return new ActionString(request.GetActionName());
        }

        public static String GetActionParameter(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(29381));
        }

        public static String GetOptionalActionParameter(this ZalbevanMessageRequest request)
        {
            return request.GetParameterString(StringResources.GetString(29397), null);
        }

        public static Int32 GetDiff(this ZalbevanMessageRequest request)
        {
            // Optional, and defaults to the value cast from azw(0) when absent. GetNumberOfTicks
            // below works the same way.
            return request.GetParameterInt32(StringResources.GetString(29349), NumericConstants.azw(0));
        }

        public static Int32 GetNumberOfTicks(this ZalbevanMessageRequest request)
        {
            return request.GetParameterInt32(StringResources.GetString(28849), NumericConstants.azw(0));
        }

        public static String GetTemplateName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(28803));
        }

        public static String GetTemplateActionName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(28830));
        }

        public static String GetParameterName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(28771));
        }

        public static String GetParameterValue(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(28742));
        }

        public static String GetParameterQuery(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(28759));
        }

        public static String GetMacroName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(30468));
        }

        public static String GetDisplayName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(30085));
        }

        public static String GetDescription(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(30097));
        }

        public static String GetPluginName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(29841));
        }

        /// <summary>
        /// Reads a required image size and replaces three specific sizes with others. The switch
        /// works on the enum's integer value minus azw(1).
        /// </summary>
        public static PluginImageSize GetImageSize(this ZalbevanMessageRequest request)
        {
            var imageSize = request.GetRequiredParameterEnum<PluginImageSize>(StringResources.GetString(29806));
            // If the difference is 0, the result comes from azw(174). If it is 1, from azw(72). If
            // it is 2, from azw(175). Any other size is returned unchanged.
            switch ((Int32)imageSize - NumericConstants.azw(1))
            {
                case 1:
                    return (PluginImageSize)NumericConstants.azw(72);
                case 0:
                    return (PluginImageSize)NumericConstants.azw(174);
                case 2:
                    return (PluginImageSize)NumericConstants.azw(175);
                default:
                    return imageSize;
            }
        }

        public static Int32 GetWidth(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterInt32(StringResources.GetString(27506));
        }

        public static Int32 GetHeight(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterInt32(StringResources.GetString(27508));
        }

        /// <summary>
        /// The border flag is optional. When it is absent, it defaults to true only if imageSize's
        /// integer value equals azw(1). Callers should pass the size as read, before or after
        /// GetImageSize's remapping, consistently.
        /// </summary>
        public static Boolean GetAddBorder(this ZalbevanMessageRequest request, PluginImageSize imageSize)
        {
            return request.GetParameterBoolean(StringResources.GetString(28650), NumericConstants.azw(1) == (Int32)imageSize);
        }

        /// <summary>
        /// Every failure inside the try is caught and logged, then replaced with
        /// GetParameterException for parameterName. This includes a missing parameter or failed
        /// base64 decoding. Callers therefore see one exception kind.
        /// </summary>
        public static BitmapImage GetImage(this ZalbevanMessageRequest request, String parameterName)
        {
            try
            {
                String imageBase64 = request.GetRequiredParameterString(parameterName);
                BitmapImage image;
                if (!BitmapImage.TryCreateFromBase64String(imageBase64, out image))
                {
                    // Sends a decoding failure into the same catch as a missing parameter, so both
                    // take the same log-and-rethrow path.
                    throw new Exception();
                }
                return image;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, StringResources.GetString(28657));
                // The original exception goes only to the log. The one thrown carries just the
                // parameter name.
                throw request.GetParameterException(parameterName);
            }
        }

        public static String GetUserName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(28239));
        }

        public static String GetUserId(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(27788));
        }

        public static String GetUserDisplayName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(25406));
        }

        public static String GetPassword(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(25358));
        }

        public static String GetAccountType(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(25349));
        }

        public static String GetAccountId(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(25361));
        }

        public static String GetSerialNumber(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(25327));
        }

        public static String GetFileName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(25338));
        }

        public static String GetFilePath(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(25037));
        }

        /// <summary>
        /// Builds on GetFilePath, so a missing path fails there first. Existence is checked only
        /// once, at the time of this call.
        /// </summary>
        public static String GetExistingFilePath(this ZalbevanMessageRequest request)
        {
            String filePath = request.GetFilePath();
            if (!IoHelpers.FileExists(filePath))
            {
                // Passes the error code cast from azw(9), unlike the azw(159) used by the
                // input-format checks.
                throw new ZalbevanException(StringResources.GetString(25028), (ZalbevanErrorCodes)NumericConstants.azw(9), null);
            }
            return filePath;
        }

        public static String GetDirectoryPath(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(24884));
        }

        public static String GetProcessOrBundleName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(24599));
        }

        public static String GetApplicationDisplayName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(26619));
        }

        public static String GetProfileDisplayName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(26572));
        }

        public static String GetDynamicPageName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(26185));
        }

        public static String GetDynamicPagePluginName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(26201));
        }

        public static String GetDeviceId(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(26147));
        }

        public static String GetDeviceMcuId(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(26137));
        }

        public static String GetSettingName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(25874));
        }

        public static String GetSettingValue(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(25838));
        }

        /// <summary>
        /// Builds on GetSettingValue, so a missing value fails before parsing. Boolean.TryParse
        /// accepts "true" or "false" in any letter case, with surrounding whitespace allowed. A
        /// value such as "yes" or "1" throws.
        /// </summary>
        public static Boolean GetSettingValueAsBoolean(this ZalbevanMessageRequest request)
        {
            String settingValue = request.GetSettingValue();
            Boolean result;
            if (!Boolean.TryParse(settingValue, out result))
            {
                // The message puts the raw setting value between two resource strings.
                throw new ZalbevanException(StringResources.GetString(25806) + settingValue + StringResources.GetString(23497), (ZalbevanErrorCodes)NumericConstants.azw(159), null);
            }
            return result;
        }

        /// <summary>
        /// Int32.TryParse uses the current culture and allows a leading sign and surrounding
        /// whitespace. For example, "42" gives 42, while "3000000000" overflows Int32, returns
        /// false, and throws.
        /// </summary>
        public static Int32 GetSettingValueAsInt32(this ZalbevanMessageRequest request)
        {
            var settingValue = request.GetSettingValue();
            Int32 result;
            if (!Int32.TryParse(settingValue, out result))
            {
                throw new ZalbevanException(StringResources.GetString(23464) + settingValue + StringResources.GetString(23426), (ZalbevanErrorCodes)NumericConstants.azw(159), null);
            }
            return result;
        }

        /// <summary>
        /// Optional, and null when absent.
        /// </summary>
        public static String GetDefaultValue(this ZalbevanMessageRequest request)
        {
            return request.GetParameterString(StringResources.GetString(23249), null);
        }

        public static Boolean GetEnable(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterBoolean(StringResources.GetString(23171));
        }

        public static Boolean GetEnabled(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterBoolean(StringResources.GetString(23172));
        }

        public static String GetRegion(this ZalbevanMessageRequest request)
        {
            // Unlike the other optional strings, this defaults to String.Empty, so callers get a
            // non-null value when the parameter is missing.
            return request.GetParameterString(StringResources.GetString(23196), String.Empty);
        }

        public static String GetSnapshotId(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(24491));
        }

        public static String GetOldName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(24511));
        }

        public static String GetNewName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(24092));
        }

        public static String GetGroupName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(24084));
        }

        public static String GetOptionalGroupName(this ZalbevanMessageRequest request)
        {
            return request.GetParameterString(StringResources.GetString(24034), null);
        }

        public static String GetSuperGroupName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(24056));
        }

        public static String GetOptionalSuperGroupName(this ZalbevanMessageRequest request)
        {
            return request.GetParameterString(StringResources.GetString(24009), null);
        }

        /// <summary>
        /// The value is required. ParseDeviceMode receives the DeviceMode cast from azw(0) as its
        /// fallback, and this method adds no check of its own.
        /// </summary>
        public static DeviceMode GetDeviceMode(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(23738)).ParseDeviceMode((DeviceMode)NumericConstants.azw(0));
        }

        public static String GetActionLibraryName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(21411));
        }

        /// <summary>
        /// The same resource index names both the parameter that is read and the parameter reported
        /// in the exception.
        /// </summary>
        public static LibraryPackageType GetLibraryPackageType(this ZalbevanMessageRequest request)
        {
            LibraryPackageType result;
            if (request.GetRequiredParameterString(StringResources.GetString(21425)).TryGetLibraryPackageType(out result))
            {
                return result;
            }
            throw request.GetParameterException(StringResources.GetString(21425));
        }

        public static String GetLibraryPackageName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(21382));
        }

        /// <summary>
        /// Despite lacking an Optional prefix, this passes null as the default, so an absent state
        /// name returns null.
        /// </summary>
        public static String GetStateName(this ZalbevanMessageRequest request)
        {
            return request.GetParameterString(StringResources.GetString(21371), null);
        }

        public static String GetControlName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(21361));
        }

        public static String GetControlValue(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(21325));
        }

        public static String GetMetadataName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(21021));
        }

        public static String GetPropertyName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(20968));
        }

        public static String GetPropertyValue(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(20692));
        }

        public static Int32 GetClicks(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterInt32(StringResources.GetString(22373));
        }

        public static String GetLanguage(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(22398));
        }

        /// <summary>
        /// Parsing is left to ProfileClipboardFile.TryParseOperationName. When it returns false, a
        /// parameter exception is thrown for the same key that was read.
        /// </summary>
        public static ProfileActionCopyPasteOperation GetCopyPasteOperation(this ZalbevanMessageRequest request)
        {
            ProfileActionCopyPasteOperation result;
            if (ProfileClipboardFile.TryParseOperationName(request.GetRequiredParameterString(StringResources.GetString(22389)), out result))
            {
                return result;
            }
            throw request.GetParameterException(StringResources.GetString(22389));
        }

        /// <summary>
        /// Reads a named parameter. TryParseConfigurationWindowType below reads the message's
        /// ClientId instead.
        /// </summary>
        public static ConfigurationWindowType GetConfigurationWindowType(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterEnum<ConfigurationWindowType>(StringResources.GetString(22343));
        }

        public static String GetBrowserName(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.GetString(22319));
        }

        /// <summary>
        /// Enum.TryParse here is case-sensitive. It accepts enum names, comma-separated
        /// combinations, and numeric strings, and a numeric string succeeds even when no member has
        /// that value. It returns false, rather than throwing, for anything else.
        /// </summary>
        public static Boolean TryParseConfigurationWindowType(this ZalbevanMessageRequest request, out ConfigurationWindowType configurationWindowType)
        {
            return Enum.TryParse<ConfigurationWindowType>(request.ClientId, out configurationWindowType);
        }
    }
}
