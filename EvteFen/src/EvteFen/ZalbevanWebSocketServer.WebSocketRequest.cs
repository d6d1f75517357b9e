/*
 * Holds the helper types behind the editor WebSocket API: a wrapper that takes its state from a
 * page model factory, small value holders for state images and device settings, an exception that
 * carries a numeric error code, the session behavior that receives socket frames, and the request
 * object whose accessors turn parameters and data into typed values. ApiBehavior is the entry
 * point: it hands each text frame to a response handler that is installed through SetCallbacks,
 * and sends back whatever that handler returns. While handling a request, code reads its inputs
 * through WebSocketRequest. Try methods return false and log, plain Get methods fall back to a
 * default, and the required accessors throw RequestException or ZalbevanException with
 * InvalidParameter or InvalidData. The error code on those exceptions gives the caller a number it
 * can report back to the client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;


using EvteFen.Devices;
using EvteFen.Devices.Zalbevan7Devices;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using WebSocketSharp;
using WebSocketSharp.Server;

namespace EvteFen
{
    public partial class ZalbevanWebSocketServer
    {
        private partial class ProfileContextWrapper
        {
            /// <summary>
            /// Assigns eleven members of the factory (actions, colors, templates, profile actions,
            /// the two page shapes, modes, workspaces, and the touch, encoder and wheel pages) to
            /// the matching fields. Nothing is checked, so a null member on the factory is stored
            /// unchanged, and a null factory throws on the first assignment.
            /// </summary>
            public ProfileContextWrapper(PageModelFactory source)
            {
                this.actions = source.Actions;
                this.actionColors = source.ActionColors;
                this.profileActionTemplates = source.ProfileActionTemplates;
                this.profileActions = source.ProfileActions;
                this.roundPage = source.RoundPage;
                this.squarePage = source.SquarePage;
                this.modes = source.Modes;
                this.workspaces = source.Workspaces;
                this.touchPages = source.TouchPages;
                this.encoderPages = source.EncoderPages;
                this.wheelPages = source.WheelPages;
            }
        }
        /// <summary>
        /// Mutable holder that pairs a state name with its image string, file path and decoded
        /// bitmap. No property is validated, so any of the four may be null, and nothing here keeps
        /// them consistent with each other.
        /// </summary>
        private class StateImageEntry
        {
            private string stateName;
            private string image;
            private string filePath;
            private BitmapImage bitmapImage;
            public string StateName 
            {
                get => this.stateName;
                set => this.stateName = value;
            }
            public string Image 
            {
                get => this.image;
                set => this.image = value;
            }
            public string FilePath 
            {
                get => this.filePath;
                set => this.filePath = value;
            }
            public BitmapImage BitmapImage 
            {
                get => this.bitmapImage;
                set => this.bitmapImage = value;
            }
        }
        /// <summary>
        /// Immutable copy of five device settings taken at construction. All five are int or bool
        /// values held in readonly fields, so later changes to the settings object do not reach an
        /// existing snapshot.
        /// </summary>
        private class DeviceSettingsSnapshot
        {
            private readonly int displayBrightness;
            private readonly bool scrollerReverseClicks;
            private readonly bool wheelReverseClicks;
            private readonly int scrollerClicksMultiplier;
            private readonly int wheelClicksMultiplier;
            public int DisplayBrightness => this.displayBrightness;
            public bool ScrollerReverseClicks => this.scrollerReverseClicks;
            public bool WheelReverseClicks => this.wheelReverseClicks;
            public int ScrollerClicksMultiplier => this.scrollerClicksMultiplier;
            public int WheelClicksMultiplier => this.wheelClicksMultiplier;
            /// <summary>
            /// A null settings argument throws a NullReferenceException at the first read, before
            /// any field is set.
            /// </summary>
            public DeviceSettingsSnapshot(Zalbevan7DeviceSettings settings)
            {
                this.displayBrightness = settings.DisplayBrightness;
                this.scrollerReverseClicks = settings.ScrollerReverseClicks;
                this.wheelReverseClicks = settings.WheelReverseClicks;
                this.scrollerClicksMultiplier = settings.ScrollerClicksMultiplier;
                this.wheelClicksMultiplier = settings.WheelClicksMultiplier;
            }
        }
        /// <summary>
        /// Exception type for request-level failures. It carries an integer code next to the
        /// message so the caller can report a numeric error.
        /// </summary>
        private class RequestException : Exception
        {
            public int ErrorCode 
            {
                get => this.errorCodeValue;
                set => this.errorCodeValue = value;
            }
            
            /// <summary>
            /// The constructor always assigns ErrorCode, so this initializer only holds until the
            /// constructor body runs.
            /// </summary>
            private int errorCodeValue = -1;
            
            /// <summary>
            /// The default argument casts -1 to the enum, so omitting the code gives ErrorCode -1.
            /// That matches the field's initial value.
            /// </summary>
            public RequestException(String message, ZalbevanErrorCodes errorCode = (ZalbevanErrorCodes)(-1))
                : base(message)
            {
                this.ErrorCode = (int) errorCode;
                // The warning is written when the exception is constructed, not when it is thrown,
                // so each instance is logged exactly once, with the code shown both as a number
                // and through the enum.
                Tracer.Warning($"[ZalbevanWebSocketServer.WebSocketRequestHandlerException] ErrorCode={this.ErrorCode} ({errorCode}): {message}.");
            }
        }
        /// <summary>
        /// Per-session WebSocketSharp behavior. It forwards text frames to the injected handler and
        /// reports connection counts to telemetry when a session opens or closes.
        /// </summary>
        private class ApiBehavior : WebSocketBehavior
        {
            private Func<String, String> responseHandler;
            private Action closeCallback;
            private Int32 connectionLimit;
            /// <summary>
            /// Must run before the session gets traffic. Until it does, responseHandler and
            /// closeCallback are null and OnMessage or OnClose would throw when invoking them, and
            /// connectionLimit stays 0 in telemetry.
            /// </summary>
            public void SetCallbacks(Func<String, String> responseHandler, Action closeCallback, Int32 connectionLimit)
            {
                this.responseHandler = responseHandler;
                this.closeCallback = closeCallback;
                this.connectionLimit = connectionLimit;
            }
            protected override void OnOpen()
            {
                Tracer.Trace("[ZalbevanWebSocketServer.OnOpen]");
                // Sessions.Count is the server-wide session count for this service path. The same
                // report is sent again on close, so telemetry follows both increases and
                // decreases.
                ServiceTelemetrySender.UpdateEditorConnectionContext(this.Sessions.Count, this.connectionLimit);
            }
            protected override void OnClose(CloseEventArgs e)
            {
                Tracer.Trace($"[ZalbevanWebSocketServer.OnClose] Reason='{e.Reason}', WasClean={e.WasClean}, Code={e.Code}.");
                ServiceTelemetrySender.UpdateEditorConnectionContext(this.Sessions.Count, this.connectionLimit);
                // The close callback runs after the telemetry update, so whatever it does sees the
                // telemetry already refreshed.
                this.closeCallback();
            }
            protected override void OnError(WebSocketSharp.ErrorEventArgs e)
            {
                // Null-conditional operators turn a missing exception into empty strings, so
                // logging an error never throws by itself.
                Tracer.Trace($"[ZalbevanWebSocketServer.OnError] Message='{e.Message}'. Exception='{e.Exception?.GetType()?.Name ?? ""}', Message={e.Exception?.Message ?? ""}");
            }
            protected override void OnMessage(MessageEventArgs e)
            {
                // Only text frames produce a reply. Binary and ping frames are logged and dropped,
                // and any other frame kind falls through to the final trace.
                if (e.IsText)
                {
                    Tracer.Trace("[ZalbevanWebSocketServer.OnMessage] RequestJson=" + e.Data.GetExtract());
                    // The raw JSON text goes to the handler unparsed, so parsing, dispatch and
                    // error formatting all happen inside the handler, and its return value is the
                    // complete reply.
                    String responseJson = this.responseHandler(e.Data);
                    // A null return means "send nothing"; the client receives no frame for this
                    // request.
                    if (responseJson == null)
                    {
                        return;
                    }
                    Tracer.Trace("[ZalbevanWebSocketServer.OnMessage] ResponseJson=" + responseJson.GetExtract());
                    // Send on a behavior goes only to this session's client, not to other
                    // connected editors.
                    this.Send(responseJson);
                    return;
                }
                if (e.IsBinary)
                {
                    Tracer.Trace($"[ZalbevanWebSocketServer.OnMessage] Binary message. Size={e.RawData.Length}.");
                    return;
                }
                if (e.IsPing)
                {
                    Tracer.Trace("[ZalbevanWebSocketServer.OnMessage] Ping!");
                    return;
                }
                Tracer.Trace("[ZalbevanWebSocketServer.OnMessage] Unknown message!");
            }
        }

        public partial class WebSocketRequest
        {
            /// <summary>
            /// Incoming request model. Name, Id and ClientId identify the call, and the typed
            /// getters below read from Parameters, a string-to-string map, or from Data, which
            /// holds whatever the JSON data field was deserialized into.
            /// </summary>
            private int requestId;
            private String name;
            private String clientId;
            private String clientType;
            private Object data;
            public int Id 
            {
                get => requestId;
                set => requestId = value;
            }
            public String Name 
            {
                get => this.name;
                set => this.name = value;
            }
            public long CreatedTicks 
            {
                get => this.createdTicks;
                set => this.createdTicks = value;
            }
            public String ClientId 
            {
                get => this.clientId;
                internal set => this.clientId = value;
            }
            public String ClientType 
            {
                get => this.clientType;
                internal set => this.clientType = value;
            }
            /// <summary>
            /// Exposes the dictionary itself, so a caller can change the parameters that every
            /// later accessor reads.
            /// </summary>
            public Dictionary<String, String> Parameters => this.parameters;
            public Object Data 
            {
                get => this.data;
                set => this.data = value;
            }
            /// <summary>
            /// An as-cast: any non-string Data, including a JSON object or array, gives null
            /// instead of an exception.
            /// </summary>
            public String GetDataAsString()
            {
                return this.Data as String;
            }
            public String[] GetDataAsStringArray()
            {
                // Works only when Data is a JArray and returns null otherwise. ToObject can still
                // throw if an element cannot be converted to a string.
                return (this.Data as JArray)?.ToObject<String[]>();
            }
            /// <summary>
            /// Despite the type parameter name, the constraint is class, so enum types cannot be
            /// used; it converts a JArray into an array of reference-type elements, or returns null
            /// for non-array Data.
            /// </summary>
            public TEnum[] GetDataAsArray<TEnum>() where TEnum : class
            {
                return (this.Data as JArray)?.ToObject<TEnum[]>();
            }
            public Dictionary<String, String> GetDataAsStringDictionary()
            {
                // Non-object Data gives null, and ToObject throws if a property value cannot be
                // read as a string.
                return (this.Data as JObject)?.ToObject<Dictionary<String, String>>();
            }
            /// <summary>
            /// Tries two routes in order: Data already of type TObject is returned as is; otherwise
            /// a JObject is converted with ToObject. A JArray, or a string when TObject is not
            /// string, leaves the result at its default. A null result counts as failure.
            /// </summary>
            public Boolean TryGetDataAsObject<TObject>(out TObject value)
            {
                TObject result = default(TObject);
                value = default(TObject);
                try
                {
                    Object requestData = this.Data;
                    // A direct type match skips JSON conversion, which covers callers that stored
                    // a typed object in Data instead of raw JSON.
                    if (requestData is TObject)
                    {
                        result = (TObject)requestData;
                    }
                    else
                    {
                        JObject jObject;
                        if ((jObject = (this.Data as JObject)) != null)
                        {
                            result = jObject.ToObject<TObject>();
                        }
                    }
                    if (result != null)
                    {
                        value = result;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Conversion errors from ToObject are swallowed here and fall through to the
                    // common failure path, so this case logs two warnings.
                    Tracer.Warning(ex, "[WebSocketRequest.TryGetDataAsObject] Could not parse the data property as an object.");
                }

                // Every failure path reaches this line, whether the data had the wrong shape, the
                // result was null or an exception was caught.
                Tracer.Warning("[WebSocketRequest.TryGetDataAsObject] Could not parse the data property as an object.");
                value = default(TObject);
                return false;
            }
            /// <summary>
            /// Use this when the data is mandatory. A failed conversion becomes an ZalbevanException
            /// with InvalidData.
            /// </summary>
            public TObject GetDataAsObject<TObject>()
            {
                // TryGetDataAsObject has already logged the reason; the thrown message adds the
                // target type name so the failing conversion can be found.
                if (!this.TryGetDataAsObject<TObject>(out var value))
                {
                    throw new ZalbevanException(
                        "[WebSocketRequest.GetDataAsObject<TObject>] Could not parse the data property as an object. ObjectType=" + typeof(TObject).Name + ".",
                        ZalbevanErrorCodes.InvalidData);
                }
                return value;
            }
            /// <summary>
            /// Never throws for bad data. A failed conversion gives default(TObject), which is null
            /// for reference types.
            /// </summary>
            public TObject GetDataAsObjectOrDefault<TObject>()
            {
                if (!this.TryGetDataAsObject<TObject>(out var value))
                {
                    return default(TObject);
                }
                return value;
            }
            /// <summary>
            /// Reads Data as a string dictionary and rejects a parameter set with zero entries
            /// using InvalidParameter, so a call with an empty object fails here instead of later.
            /// </summary>
            public ActionEditorActionParameters GetDataAsActionParameters()
            {
                var actionParameters = new ActionEditorActionParameters(GetDataAsStringDictionary());
                if (actionParameters.Count == 0)
                {
                    throw new RequestException(
                        "Invalid action parameters.",
                        ZalbevanErrorCodes.InvalidParameter);
                }
                return actionParameters;
            }
            /// <summary>
            /// Returns null when Data is not a JSON array; callers must check before use.
            /// </summary>
            public ActionEditorControlState[] GetDataAsActionEditorControlStates()
            {
                return GetDataAsArray<ActionEditorControlState>();
            }
            public ActionEditorControlState GetDataAsActionEditorControlState()
            {
                // Data is mandatory here: anything that cannot be converted throws
                // ZalbevanException with InvalidData.
                return GetDataAsObject<ActionEditorControlState>();
            }
            /// <summary>
            /// Applies three checks in order, each with its own message: not an array, empty array,
            /// then any null or empty entry. For example, ["a", ""] passes the first two and fails
            /// the third.
            /// </summary>
            public String[] GetDataAsPackageIdArray()
            {
                var stringArray = GetDataAsStringArray();
                if (stringArray == null)
                {
                    throw new ZalbevanException(
                        "[WebSocketRequest.GetDataAsPackageIdArray] Could not parse the data property as a string array.",
                        ZalbevanErrorCodes.InvalidParameter);
                }
                if (stringArray.Length == 0)
                {
                    throw new ZalbevanException(
                        "[WebSocketRequest.GetDataAsPackageIdArray] String array is empty.",
                        ZalbevanErrorCodes.InvalidParameter);
                }
                if (stringArray.Any(e => String.IsNullOrEmpty(e)))
                {
                    throw new ZalbevanException(
                        "[WebSocketRequest.GetDataAsPackageIdArray] Invalid package ID in the string array.",
                        ZalbevanErrorCodes.InvalidParameter);
                }
                return stringArray;
            }
            public Boolean TryGetParameterString(String parameterName, out String value)
            {
                // A key that is present with a null value still returns true with value null, so
                // callers cannot tell it from a real empty entry.
                if (this.Parameters.ContainsKey(parameterName))
                {
                    value = this.Parameters[parameterName];
                    return true;
                }
                // A missing parameter is only traced, not warned, because many parameters are
                // optional.
                Tracer.Trace("[WebSocketRequest.TryGetParameterString] No param named '" + parameterName + "'.");
                value = null;
                return false;
            }
            public String GetParameterString(String parameterName, String defaultValue = null)
            {
                if (!this.TryGetParameterString(parameterName, out var value))
                {
                    return defaultValue;
                }
                return value;
            }
            /// <summary>
            /// A missing parameter and an unparsable one both give false with value -1; only the
            /// unparsable case logs a warning. For example, "12x" gives false and -1, while "42"
            /// gives true and 42.
            /// </summary>
            public Boolean TryGetParameterInt32(String parameterName, out Int32 value)
            {
                if (this.TryGetParameterString(parameterName, out var valueString))
                {
                    if (Int32.TryParse(valueString, out value))
                    {
                        return true;
                    }
                    Tracer.Warning("[WebSocketRequest.TryGetParameterInt32] Could not parse '" + valueString + "' as an Int32.");
                }
                // -1 is the sentinel value here, which GetParameterInt32 also uses as its default.
                value = -1;
                return false;
            }
            public Int32 GetParameterInt32(String parameterName, Int32 defaultValue = -1)
            {
                if (!this.TryGetParameterInt32(parameterName, out var value))
                {
                    return defaultValue;
                }
                return value;
            }
            /// <summary>
            /// Negative or too-large text fails UInt32.TryParse. For example, "-5" gives false with
            /// value 0.
            /// </summary>
            public Boolean TryGetParameterUInt32(String parameterName, out UInt32 value)
            {
                if (this.TryGetParameterString(parameterName, out var valueString))
                {
                    if (UInt32.TryParse(valueString, out value))
                    {
                        return true;
                    }
                    Tracer.Warning("[WebSocketRequest.TryGetParameterUInt32] Could not parse '" + valueString + "' as an UInt32.");
                }
                value = 0u;
                return false;
            }
            public UInt32 GetParameterUInt32(String parameterName, UInt32 defaultValue = 0u)
            {
                if (!this.TryGetParameterUInt32(parameterName, out var value))
                {
                    return defaultValue;
                }
                return value;
            }
            /// <summary>
            /// Boolean.TryParse accepts "true" or "false" in any letter case, with surrounding
            /// whitespace; "1" or "yes" fails and gives false.
            /// </summary>
            public Boolean TryGetParameterBoolean(String parameterName, out Boolean value)
            {
                if (this.TryGetParameterString(parameterName, out var valueString))
                {
                    if (Boolean.TryParse(valueString, out value))
                    {
                        return true;
                    }
                    Tracer.Warning("[WebSocketRequest.TryGetParameterBoolean] Could not parse '" + valueString + "' as an Boolean.");
                }
                value = false;
                return false;
            }
            public Boolean GetParameterBoolean(String parameterName, Boolean defaultValue = false)
            {
                if (!this.TryGetParameterBoolean(parameterName, out var value))
                {
                    return defaultValue;
                }
                return value;
            }
            /// <summary>
            /// A missing parameter reaches Enum.TryParse as null and returns false. Matching
            /// ignores case, and numeric text also parses even if no enum member has that value.
            /// </summary>
            public Boolean TryGetParameterEnum<TEnum>(String parameterName, out TEnum enumValue) where TEnum : struct, IConvertible
            {
                return Enum.TryParse<TEnum>(this.GetParameterString(parameterName), ignoreCase: true, out enumValue);
            }
            /// <summary>
            /// Treats None as missing, so a request with no deviceType, or one that explicitly
            /// names None, throws an exception naming "deviceType".
            /// </summary>
            public DeviceType GetDeviceType()
            {
                DeviceType deviceTypeOrNone = this.GetDeviceTypeOrNone();
                if (!deviceTypeOrNone.IsNone())
                {
                    return deviceTypeOrNone;
                }
                throw this.GetParameterException("deviceType");
            }
            /// <summary>
            /// None is accepted here. The exception names "singleDeviceType" even though the value
            /// is read from the "deviceType" parameter.
            /// </summary>
            public DeviceType GetSingleDeviceTypeOrNone()
            {
                DeviceType deviceTypeOrNone = this.GetDeviceTypeOrNone();
                if (!deviceTypeOrNone.IsSingleDeviceOrNone())
                {
                    throw this.GetParameterException("singleDeviceType");
                }
                return deviceTypeOrNone;
            }
            public DeviceType GetDeviceTypeOrNone()
            {
                // When deviceType is absent, None's own string is passed to the conversion, so an
                // absent parameter and an explicit None give the same result.
                return this.GetParameterString("deviceType", DeviceType.None.ToString()).ToDeviceType();
            }
            /// <summary>
            /// Unlike the methods above, this overload never throws: an absent or unparsable
            /// deviceType gives the caller's default.
            /// </summary>
            public DeviceType GetDeviceType(DeviceType defaultDeviceType)
            {
                if (!this.GetParameterString("deviceType").TryParseDeviceType(out var deviceType))
                {
                    return defaultDeviceType;
                }
                return deviceType;
            }
            public String GetApplicationName()
            {
                return GetRequiredParameterString("applicationName");
            }
            public String GetProfileName()
            {
                return GetRequiredParameterString("profileName");
            }
            public String GetModeName()
            {
                return GetRequiredParameterString("modeName");
            }
            public String GetWorkspaceName()
            {
                return GetRequiredParameterString("workspaceName");
            }
            public String GetPageName()
            {
                return GetRequiredParameterString("pageName");
            }
            /// <summary>
            /// Optional: -1 when pageIndex is absent or not an integer.
            /// </summary>
            public Int32 GetPageIndex()
            {
                return GetParameterInt32("pageIndex", -1);
            }
            public ProfileLayoutWorkspace20PageType GetPageType()
            {
                return this.GetRequiredParameterEnum<ProfileLayoutWorkspace20PageType>("pageType");
            }
            public Int32 GetControlIndex()
            {
                return GetRequiredParameterInt32("controlIndex");
            }
            public DeviceControlActionType GetActionType()
            {
                return this.GetRequiredParameterEnum<DeviceControlActionType>("actionType");
            }
            public String GetActionName()
            {
                return GetRequiredParameterString("actionName");
            }
            public ActionString GetActionString()
            {
                // Wraps the raw required text without checking it here.
                return new ActionString(GetRequiredParameterString("actionString"));
            }
            public String GetActionParameter()
            {
                return GetRequiredParameterString("actionParameter");
            }
            /// <summary>
            /// Optional variant of GetActionParameter: null when absent instead of an exception.
            /// </summary>
            public String GetOptionalActionParameter()
            {
                return GetParameterString("actionParameter");
            }
            /// <summary>
            /// Defaults to 0 rather than -1, so an absent or unparsable diff gives zero.
            /// </summary>
            public Int32 GetDiff()
            {
                return GetParameterInt32("diff", 0);
            }
            public String GetTemplateName()
            {
                return GetRequiredParameterString("templateName");
            }
            public String GetTemplateActionName()
            {
                return GetRequiredParameterString("templateActionName");
            }
            public String GetParameterName()
            {
                return GetRequiredParameterString("parameterName");
            }
            public String GetParameterValue()
            {
                return GetRequiredParameterString("parameterValue");
            }
            public String GetParameterQuery()
            {
                return GetRequiredParameterString("parameterQuery");
            }
            public String GetMacroName()
            {
                return GetRequiredParameterString("macroName");
            }
            public String GetDisplayName()
            {
                return GetRequiredParameterString("displayName");
            }
            public String GetDescription()
            {
                return GetRequiredParameterString("description");
            }
            public String GetPluginName()
            {
                return GetRequiredParameterString("pluginName");
            }
            public PluginImageSize GetImageSize()
            {
                return this.GetRequiredParameterEnum<PluginImageSize>("imageSize");
            }
            /// <summary>
            /// Every failure, whether the parameter is missing, the base64 decode fails or anything
            /// else throws, becomes one InvalidParameter exception that names the parameter. The
            /// thrown Exception only jumps into the catch, and the original error survives only in
            /// the log.
            /// </summary>
            public BitmapImage GetImage(String parameterName)
            {
                try
                {
                    if (!BitmapImage.TryCreateFromBase64String(GetRequiredParameterString(parameterName), out var bitmapImage))
                    {
                        throw new Exception();
                    }
                    return bitmapImage;
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, "[WebSocketRequest.GetImage] Could not convert the image.");
                    throw GetParameterException(parameterName);
                }
            }
            public String GetUserName()
            {
                return GetRequiredParameterString("userName");
            }
            public String GetPassword()
            {
                return GetRequiredParameterString("password");
            }
            public String GetAccountType()
            {
                return GetRequiredParameterString("accountType");
            }
            public String GetAccountId()
            {
                return GetRequiredParameterString("accountId");
            }
            public String GetSerialNumber()
            {
                return GetRequiredParameterString("serialNumber");
            }
            public String GetFileName()
            {
                return GetRequiredParameterString("fileName");
            }
            public String GetProcessOrBundleName()
            {
                return GetRequiredParameterString("processOrBundleName");
            }
            public String GetApplicationDisplayName()
            {
                return GetRequiredParameterString("applicationDisplayName");
            }
            public String GetProfileDisplayName()
            {
                return GetRequiredParameterString("profileDisplayName");
            }
            public String GetDynamicPageName()
            {
                return GetRequiredParameterString("dynamicPageName");
            }
            public String GetDynamicPagePluginName()
            {
                return GetRequiredParameterString("dynamicPagePluginName");
            }
            public String GetDeviceId()
            {
                return GetRequiredParameterString("deviceId");
            }
            public String GetDeviceMcuId()
            {
                return GetRequiredParameterString("deviceMcuId");
            }
            public String GetSettingName()
            {
                return GetRequiredParameterString("settingName");
            }
            public String GetSettingValue()
            {
                return GetRequiredParameterString("settingValue");
            }
            /// <summary>
            /// Reads settingValue as required, then parses it. The error message includes the raw
            /// text, so "maybe" would be reported with its value.
            /// </summary>
            public Boolean GetSettingValueAsBoolean()
            {
                String settingValue = GetSettingValue();
                if (!Boolean.TryParse(settingValue, out var value))
                {
                    throw new ZalbevanException(
                        "[Parameter 'settingValue'=" + settingValue + "] Could not convert value to Boolean.",
                        ZalbevanErrorCodes.InvalidParameter);
                }
                return value;
            }
            /// <summary>
            /// Same pattern as the Boolean version: required text, then Int32.TryParse, with the
            /// raw value in the message on failure.
            /// </summary>
            public Int32 GetSettingValueAsInt32()
            {
                String settingValue = GetSettingValue();
                if (!Int32.TryParse(settingValue, out var value))
                {
                    throw new ZalbevanException(
                        "[Parameter 'settingValue'=" + settingValue + "] Could not convert value to Int32.",
                        ZalbevanErrorCodes.InvalidParameter);
                }
                return value;
            }
            /// <summary>
            /// Optional: null when defaultValue is absent.
            /// </summary>
            public String GetDefaultValue()
            {
                return GetParameterString("defaultValue");
            }
            public Boolean GetEnable()
            {
                return GetRequiredParameterBoolean("enable");
            }
            public String GetSnapshotId()
            {
                return GetRequiredParameterString("snapshotId");
            }
            public String GetOldName()
            {
                return GetRequiredParameterString("oldName");
            }
            public String GetNewName()
            {
                return GetRequiredParameterString("newName");
            }
            public String GetGroupName()
            {
                return GetRequiredParameterString("groupName");
            }
            /// <summary>
            /// Optional counterpart of GetGroupName: null instead of an exception when groupName is
            /// absent.
            /// </summary>
            public String GetOptionalGroupName()
            {
                return GetParameterString("groupName");
            }
            public String GetSuperGroupName()
            {
                return GetRequiredParameterString("superGroupName");
            }
            /// <summary>
            /// Optional counterpart of GetSuperGroupName, likewise returning null when absent.
            /// </summary>
            public String GetOptionalSuperGroupName()
            {
                return GetParameterString("superGroupName");
            }
            /// <summary>
            /// Required text is passed straight to ParseDeviceMode, so any invalid value is handled
            /// there, not here.
            /// </summary>
            public DeviceMode GetDeviceMode()
            {
                return GetRequiredParameterString("deviceMode").ParseDeviceMode();
            }
            public String GetActionLibraryName()
            {
                return GetRequiredParameterString("actionLibraryName");
            }
            public LibraryPackageType GetLibraryPackageType()
            {
                // Short-circuit order: conversion is attempted only when the parameter is present,
                // and an absent or unrecognized value throws the same exception.
                if (!TryGetRequiredParameterString("libraryPackageType", out var value) || !value.TryGetLibraryPackageType(out var libraryPackageType))
                {
                    throw GetParameterException("libraryPackageType");
                }
                return libraryPackageType;
            }
            public String GetLibraryPackageName()
            {
                return GetRequiredParameterString("libraryPackageName");
            }
            /// <summary>
            /// Optional, unlike most name getters: an absent stateName gives null.
            /// </summary>
            public String GetStateName()
            {
                return GetParameterString("stateName");
            }
            public String GetControlName()
            {
                return GetRequiredParameterString("controlName");
            }
            public String GetControlValue()
            {
                return GetRequiredParameterString("controlValue");
            }
            public String GetMetadataName()
            {
                return GetRequiredParameterString("metadataName");
            }
            public String GetPropertyName()
            {
                return GetRequiredParameterString("propertyName");
            }
            public String GetPropertyValue()
            {
                return GetRequiredParameterString("propertyValue");
            }
            public ProfileActionCopyPasteOperation GetCopyPasteOperation()
            {
                // An absent operation throws from the required read, and an unrecognized one
                // throws here, both as InvalidParameter for "operation".
                if (!GetRequiredParameterString("operation").TryParseOperationName(out var operationName))
                {
                    throw GetParameterException("operation");
                }
                return operationName;
            }
            /// <summary>
            /// Builds the exception but does not throw it, so callers write "throw
            /// GetParameterException(...)". Building it already logs a warning through the
            /// RequestException constructor. The message uses a generic prefix and only the
            /// parameter name tells failures apart.
            /// </summary>
            private Exception GetParameterException(String parameterName)
            {
                return new RequestException(
                    "[WebSocketRequest.GetXYZ] Missing or invalid '" + parameterName + "' parameter.",
                    ZalbevanErrorCodes.InvalidParameter);
            }
        }

    }
}
