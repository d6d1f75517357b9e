/*
 * Exposes device, profile, follow-mode, LED, login and update state to WebSocket clients, and
 * pushes named events to them when the underlying managers change. Request methods take a
 * DuplexWebSocketRequest and return a plain object or Boolean as the reply, reading the device
 * type from the request and reporting it back as a product-id string from _pidMap. Start hooks the
 * manager events and Stop unhooks them. Most event handlers ignore device types outside
 * _synapseDeviceTypes. Two caches, _cachedApplicationNames and _currentProfileName, hold the last
 * values sent so unchanged lists or profiles are not resent; they are shared across both device
 * types.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class SynapseServerMessageHandler : WebSocketMultiServerMessageHandler
    {
        /// <summary>
        /// Bit mask of the two device types this handler serves. HasFlag against it is true only
        /// when every bit of the event's type lies inside the mask, so events for other device
        /// families are dropped.
        /// </summary>
        private readonly DeviceType _synapseDeviceTypes = DeviceType.Zalbevan2 | DeviceType.BlackLabel;

        /// <summary>
        /// Two-way lookup between device types and the product-id strings clients see in every
        /// DeviceType field. A combined flag such as Zalbevan2 | BlackLabel has no entry.
        /// </summary>
        private static readonly List<(DeviceType Type, String Pid)> _pidMap = new List<(DeviceType Type, String Pid)>
        {
            (DeviceType.Zalbevan2, "0x0004"),
            (DeviceType.BlackLabel, "0x0007"),
        };

        public static String GetPidForDeviceType(DeviceType deviceType)
        {
            // Find returns default for a type not in the map, so the Pid is null rather than an
            // exception. Only Zalbevan2 and BlackLabel have entries.
            return _pidMap.Find(x => x.Type == deviceType).Pid;
        }

        /// <summary>
        /// Linear scan that returns the first entry whose pid matches, or null when the pid is
        /// unknown.
        /// </summary>
        public static DeviceType? GetDeviceTypeForPid(String pid)
        {
            foreach ((DeviceType Type, String Pid) tuple in _pidMap)
            {
                // Case-insensitive match, so "0x0004" and "0X0004" both resolve to Zalbevan2.
                if (StringExtensions.EqualsNoCase(tuple.Pid, pid))
                {
                    return tuple.Type;
                }
            }

            return null;
        }

        /// <summary>
        /// Sorted profile names from the last ApplicationListChanged event, kept to suppress
        /// repeats.
        /// </summary>
        private List<String> _cachedApplicationNames = new List<String>();

        public SynapseServerMessageHandler(
            INativeApi nativeApi,
            EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
        }

        /// <summary>
        /// Subscribes nine handlers. Each Start needs one matching Stop, because calling Start
        /// again would attach every handler a second time and each event would then be sent twice.
        /// </summary>
        public override Boolean Start()
        {
            this.EvteFen.EvteFen2.DeviceManager.DeviceConnected += this.OnDeviceConnected;
            this.EvteFen.EvteFen2.DeviceManager.DeviceDisconnected += this.OnDeviceDisconnected;
            this.EvteFen.ProfileManager.ApplicationListChanged += this.OnApplicationListChanged;
            this.EvteFen.ProfileManager.ApplicationChanged += this.OnApplicationChanged;
            this.EvteFen.ProfileManager.ApplicationDefaultProfileChanged += this.OnApplicationDefaultProfileChanged;
            this.EvteFen.CloudManager.LoginStatusRequested += this.OnLoginStatusRequested;
            this.EvteFen.SoftwareUpdateManager.ZalbevanUpdateAvailable += this.OnZalbevanUpdateAvailable;
            this.EvteFen.StateManager.FollowActiveApplicationModeChanged += this.OnFollowActiveApplicationModeChanged;
            this.EvteFen.StateManager.CurrentApplicationChanged += this.OnCurrentApplicationChanged;

            return true;
        }

        /// <summary>
        /// Detaches the same nine handlers Start attached. The order here differs from Start, which
        /// is harmless because each removal is independent.
        /// </summary>
        public override Boolean Stop()
        {
            this.EvteFen.ProfileManager.ApplicationChanged -= this.OnApplicationChanged;
            this.EvteFen.StateManager.CurrentApplicationChanged -= this.OnCurrentApplicationChanged;
            this.EvteFen.ProfileManager.ApplicationDefaultProfileChanged -= this.OnApplicationDefaultProfileChanged;
            this.EvteFen.CloudManager.LoginStatusRequested -= this.OnLoginStatusRequested;
            this.EvteFen.ProfileManager.ApplicationListChanged -= this.OnApplicationListChanged;
            this.EvteFen.EvteFen2.DeviceManager.DeviceDisconnected -= this.OnDeviceDisconnected;
            this.EvteFen.EvteFen2.DeviceManager.DeviceConnected -= this.OnDeviceConnected;
            this.EvteFen.SoftwareUpdateManager.ZalbevanUpdateAvailable -= this.OnZalbevanUpdateAvailable;
            this.EvteFen.StateManager.FollowActiveApplicationModeChanged -= this.OnFollowActiveApplicationModeChanged;

            return true;
        }

        /// <summary>
        /// Builds one DeviceInfo per connected device of either served type. It returns an empty
        /// list when none are connected.
        /// </summary>
        private Object GetDeviceList(DuplexWebSocketRequest _)
        {
            List<DeviceInfo> deviceInfos = new List<DeviceInfo>();

            Zalbevan2Device[] devices = this.EvteFen.EvteFen2.DeviceManager.GetDevices(_synapseDeviceTypes);
            for (Int32 i = 0; i < devices.Length; i++)
            {
                Zalbevan2Device device = devices[i];
                deviceInfos.Add(new DeviceInfo(device));
            }

            return deviceInfos;
        }

        private void OnDeviceConnected(Object sender, DeviceConnectedEventArgs args)
        {
            this.SendDeviceListChangedEvent(args);
        }

        private void OnDeviceDisconnected(Object sender, DeviceDisconnectedEventArgs args)
        {
            this.SendDeviceListChangedEvent(args);
        }

        /// <summary>
        /// The event carries no payload, so clients learn only that the list changed and must call
        /// the device-list request to get the new contents.
        /// </summary>
        private void SendDeviceListChangedEvent(DeviceEventArgs args)
        {
            if (this._synapseDeviceTypes.HasFlag(args.DeviceType))
            {
                this.SendEvent("DeviceListChanged", null);
            }
        }

        /// <summary>
        /// Returns the product id and the current follow-active-application flag for the device
        /// type named in the request.
        /// </summary>
        private Object GetFollowMode(DuplexWebSocketRequest _)
        {
            DeviceType deviceType = _.GetSynapseDeviceType();

            return new FollowMode(
                GetPidForDeviceType(deviceType),
                this.EvteFen.StateManager.GetFollowActiveApplicationMode(deviceType));
        }

        /// <summary>
        /// Requires an "enabled" Boolean parameter and returns whatever the state manager reports
        /// for the change.
        /// </summary>
        private Object SetFollowMode(DuplexWebSocketRequest _)
        {
            Boolean enabled = _.GetRequiredParameterBoolean("enabled");
            DeviceType deviceType = _.GetSynapseDeviceType();

            return this.EvteFen.StateManager.SetFollowActiveApplicationMode(deviceType, enabled);
        }

        /// <summary>
        /// The payload mirrors the GetFollowMode reply, so clients can handle both the same way.
        /// </summary>
        private void OnFollowActiveApplicationModeChanged(Object sender, FollowActiveApplicationModeChangedEventArgs args)
        {
            if (this._synapseDeviceTypes.HasFlag(args.DeviceType))
            {
                String pid = GetPidForDeviceType(args.DeviceType);
                this.SendEvent("FollowModeChanged", new FollowMode(pid, args.FollowActiveApplication));
            }
        }

        /// <summary>
        /// The request data is read as an array of packed UInt32 colours. It returns false, without
        /// touching LEDs, when the device is not in normal mode.
        /// </summary>
        private Object SetLedColors(DuplexWebSocketRequest _)
        {
            if (this.TryGetNormalDeviceState(_, out DeviceState20? deviceState))
            {
                UInt32[] colors = _.GetDataAsArray<UInt32>();
                deviceState.SetOwnerDrawLedColors(colors);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same normal-mode guard as SetLedColors; it clears the colours drawn by the owner so the
        /// device returns to its own lighting.
        /// </summary>
        private Object ResetLedColors(DuplexWebSocketRequest _)
        {
            if (this.TryGetNormalDeviceState(_, out DeviceState20? deviceState))
            {
                deviceState.ResetOwnerDrawLedColors();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false and logs a warning when the device mode is not normal. An unknown pid
        /// never reaches this check, because GetDeviceState throws first.
        /// </summary>
        private Boolean TryGetNormalDeviceState(DuplexWebSocketRequest _, out DeviceState20? deviceState)
        {
            deviceState = this.GetDeviceState(_);

            if (deviceState == null || !deviceState.DeviceMode.IsNormalMode())
            {
                Tracer.Warning($"Device state not found or device is not in Normal mode. [{deviceState?.DeviceInfo.DeviceId}] [{deviceState?.DeviceMode}]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks the device up by the required "pid" parameter. A missing state, or one that is not
        /// a DeviceState20, ends the request with an InvalidParameter exception.
        /// </summary>
        private DeviceState20? GetDeviceState(DuplexWebSocketRequest _)
        {
            String pid = _.GetRequiredParameterString("pid");

            DeviceState20? deviceState = this.EvteFen.StateManager.GetDeviceState(pid) as DeviceState20;
            if (deviceState == null)
            {
                throw new ZalbevanException("Device not found", ZalbevanErrorCodes.InvalidParameter);
            }

            return deviceState;
        }

        /// <summary>
        /// With clients connected, it asks them to report their login state, which arrives through
        /// LoginStatus. With none connected, nobody can answer, so ExtCode1 is cleared right away.
        /// </summary>
        private void OnLoginStatusRequested(Object sender, EventArgs _)
        {
            if (this.ConnectionCount > 0)
            {
                this.SendEvent("LoginStatusRequested", null);
                Tracer.Trace("Login status requested from Synapse connections");
            }
            else
            {
                Tracer.Trace("No Synapse connections, set ExtCode1 to null");
                this.EvteFen.CloudManager.SetExtCode1(null);
            }
        }

        /// <summary>
        /// Both parameters are required even on logout. When "enabled" is false, the extCode value
        /// is ignored and ExtCode1 is set to null.
        /// </summary>
        private Object LoginStatus(DuplexWebSocketRequest _)
        {
            Boolean isLoggedIn = _.GetRequiredParameterBoolean("enabled");
            String extCode = _.GetRequiredParameterString("extCode");

            this.EvteFen.CloudManager.SetExtCode1(isLoggedIn ? extCode : null);

            return true;
        }

        /// <summary>
        /// Flattens every profile of every enabled application into a ProfileInfo tagged with the
        /// pid, then sorts with ProfileInfoComparer. The result is an empty list when no enabled
        /// application has profiles.
        /// </summary>
        private Object GetProfileList(DuplexWebSocketRequest _)
        {
            DeviceType deviceType = _.GetSynapseDeviceType();
            String pid = GetPidForDeviceType(deviceType);

            return this.EvteFen.ProfileManager.GetApplications(deviceType)
                .Where(x => x.IsEnabled)
                .SelectMany(x => x.Profiles.Select(y => new ProfileInfo(pid, x, y)))
                .OrderBy(x => x, new ProfileInfoComparer())
                .ToList();
        }

        private void OnApplicationListChanged(Object sender, ApplicationChangedEventArgs args)
        {
            this.SendApplicationListChangedEvent(args);
        }

        private void OnApplicationChanged(Object sender, ApplicationChangedEventArgs args)
        {
            this.SendApplicationListChangedEvent(args);
        }

        /// <summary>
        /// Sends ApplicationListChanged only when the sorted profile names of enabled applications
        /// differ from the cached list. Example: with the cache holding ["A","B"], a new list
        /// ["A","B"] returns early; ["A","C"] replaces the cache and sends the event.
        /// </summary>
        private void SendApplicationListChangedEvent(ApplicationChangedEventArgs args)
        {
            if (!this._synapseDeviceTypes.HasFlag(args.DeviceType))
            {
                return;
            }

            // The comparison covers profile names, not application names, so adding an application
            // with no profiles does not produce an event.
            List<String> names = this.EvteFen.ProfileManager.GetApplications(args.DeviceType)
                .Where(x => x.IsEnabled)
                .SelectMany(x => x.Profiles.Select(y => y.Name))
                .OrderBy(x => x)
                .ToList();

            // Cheap count check first; SequenceEqual only runs when the counts match. The cache is
            // shared across device types, so alternating events for Zalbevan2 and BlackLabel with
            // different lists will resend each time.
            if (names.Count == this._cachedApplicationNames.Count)
            {
                if (names.SequenceEqual(this._cachedApplicationNames))
                {
                    return;
                }
            }

            // The cache is updated before the send, so a failed send does not lead to a retry on
            // the next identical list.
            this._cachedApplicationNames.Clear();

            this._cachedApplicationNames.AddRange(names);

            String pid = GetPidForDeviceType(args.DeviceType);
            this.SendEvent("ApplicationListChanged", new ApplicationListChange(pid, args.ApplicationName));
        }

        private Object GetCurrentProfile(DuplexWebSocketRequest _)
        {
            return this.GetCurrentProfile(_.GetSynapseDeviceType());
        }

        /// <summary>
        /// Treats the current application's default profile as the current profile. The same method
        /// feeds both the request reply and the CurrentProfileChanged event payload.
        /// </summary>
        private ProfileInfo GetCurrentProfile(DeviceType deviceType)
        {
            SupportedApplication currentApplication = this.EvteFen.StateManager.GetCurrentApplication(deviceType);

            if (currentApplication == null)
            {
                // The device might not be connected, return null application/profile
                return null;
            }

            String pid = GetPidForDeviceType(deviceType);
            return new ProfileInfo(pid, currentApplication, currentApplication.GetDefaultProfile());
        }

        /// <summary>
        /// Order matters: the application must exist, then its default profile is set, then it
        /// becomes the current application. If the last step fails, the new default profile stays
        /// in place.
        /// </summary>
        private Object SetCurrentProfile(DuplexWebSocketRequest _)
        {
            String applicationName = _.GetRequiredParameterString("name");
            String profileName = _.GetRequiredParameterString("profile");
            DeviceType deviceType = _.GetSynapseDeviceType();

            // Manual selection is refused while follow mode is on, because the active application
            // would decide the current profile instead.
            if (this.EvteFen.StateManager.GetFollowActiveApplicationMode(deviceType))
            {
                throw new ZalbevanException("Can not set current application when 'Follow active application' is enabled", ZalbevanErrorCodes.InternalError);
            }

            Tracer.Trace($"Set '{profileName}' as current profile for application '{applicationName}'");

            SupportedApplication application = this.EvteFen.ProfileManager.GetApplication(deviceType, applicationName);
            if (application == null)
            {
                throw new ZalbevanException("Did not find application", ZalbevanErrorCodes.InvalidParameter);
            }

            if (!application.SetDefaultProfile(profileName))
            {
                throw new ZalbevanException("Failed to set profile", ZalbevanErrorCodes.InternalError);
            }

            if (!this.EvteFen.StateManager.SetCurrentApplicationName(deviceType, applicationName))
            {
                throw new ZalbevanException("Failed to set current application, see log", ZalbevanErrorCodes.InternalError);
            }

            return true;
        }

        private void OnCurrentApplicationChanged(Object sender, CurrentApplicationChangedEventArgs args)
        {
            this.SendCurrentProfileChangedEvent(args.DeviceType);
        }

        private void OnApplicationDefaultProfileChanged(Object sender, ApplicationProfileChangedEventArgs args)
        {
            this.SendCurrentProfileChangedEvent(args.DeviceType);
        }

        /// <summary>
        /// Name of the profile last sent in CurrentProfileChanged, or null after a null profile was
        /// sent. It is shared across both device types.
        /// </summary>
        private String _currentProfileName;

        /// <summary>
        /// Sends the event only when the profile name changes, compared without case. Example:
        /// after "Gaming" was sent, a change to "gaming" returns early, while a change to "Work"
        /// updates the cache and sends the full ProfileInfo.
        /// </summary>
        private void SendCurrentProfileChangedEvent(DeviceType deviceType)
        {
            if (!this._synapseDeviceTypes.HasFlag(deviceType))
            {
                return;
            }

            ProfileInfo currentProfile = this.GetCurrentProfile(deviceType);
            if (StringExtensions.EqualsNoCase(this._currentProfileName, currentProfile?.ProfileName))
            {
                return;
            }
            this._currentProfileName = currentProfile?.ProfileName;

            this.SendEvent("CurrentProfileChanged", currentProfile);
        }

        /// <summary>
        /// The installed version always comes from Helpers. IsUpdateAvailable is true exactly when
        /// the update manager returns an update record, and UpdateVersion is null otherwise.
        /// </summary>
        private Object GetApplicationInfo(DuplexWebSocketRequest _)
        {
            ApplicationInfo info = new ApplicationInfo
            {
                Version = Helpers.ZalbevanSoftwareVersion.ToString(),
            };

            SoftwareUpdateInfo updateInfo = this.EvteFen.SoftwareUpdateManager.GetZalbevanUpdateInfo();
            info.IsUpdateAvailable = updateInfo != null;
            info.UpdateVersion = updateInfo?.Version;

            return info;
        }

        /// <summary>
        /// No device-type filter applies here; every connection is told to show the update. The
        /// event args are not used.
        /// </summary>
        private void OnZalbevanUpdateAvailable(Object sender, SoftwareUpdateAvailableEventArgs args)
        {
            this.SendEvent("ShowApplicationUpdate", null);
        }

        private class LedInfo
        {
            public String DeviceType
            {
                get;
                set;
            }

            public LedInfo(String deviceType)
            {
                this.DeviceType = deviceType;
            }
        }

        /// <summary>
        /// Serializable snapshot of one connected device for the device-list reply.
        /// </summary>
        private class DeviceInfo
        {
            public String Name
            {
                get;
                set;
            }

            /// <summary>
            /// Holds the product-id string from _pidMap, not the enum name.
            /// </summary>
            public String DeviceType
            {
                get;
                set;
            }

            public String SerialNumber
            {
                get;
                set;
            }

            public String FirmwareVersion
            {
                get;
                set;
            }

            public Int32 EditionId
            {
                get;
                set;
            }

            public Int32 HardwareId
            {
                get;
                set;
            }

            public Int32 NumberOfLeds
            {
                get;
                set;
            }

            /// <summary>
            /// EditionId and HardwareId fall back to 0 when production data is missing or its text
            /// is not a valid Int32. NumberOfLeds is the Count of a freshly created RGB sender.
            /// </summary>
            public DeviceInfo(Zalbevan2Device device)
            {
                this.Name = device.DeviceId;
                this.DeviceType = GetPidForDeviceType(device.Type);
                this.SerialNumber = device.SerialNumberString;
                this.FirmwareVersion = device.FirmwareVersionString;

                this.EditionId = this.ParseInt32(device.ProductionData?.IxtelinEditionId, 0);
                this.HardwareId = this.ParseInt32(device.ProductionData?.IxtelinHardwareId, 0);

                this.NumberOfLeds = device.CreateRgbSender().Count;
            }

            private Int32 ParseInt32(String value, Int32 defaultValue)
            {
                return Int32.TryParse(value, out Int32 parsedValue) ? parsedValue : defaultValue;
            }
        }

        /// <summary>
        /// Reply and event payload for follow mode. DeviceType carries the product-id string.
        /// </summary>
        private class FollowMode
        {
            private readonly Boolean _isEnabled;

            public Boolean IsEnabled => this._isEnabled;

            public String DeviceType
            {
                get;
                set;
            }

            public FollowMode(String pid, Boolean enabled)
            {
                this._isEnabled = enabled;
                this.DeviceType = pid;
            }
        }

        private partial class ProfileInfo
        {
            /// <summary>
            /// ProfileName is the value SendCurrentProfileChangedEvent compares, while the display
            /// names and IsDefaultApplication drive the sort order in ProfileInfoComparer.
            /// </summary>
            public String ProfileName
            {
                get;
                set;
            }

            public String ProfileDisplayName
            {
                get;
                set;
            }

            public String ProfileDescription
            {
                get;
                set;
            }

            public Boolean IsDefaultProfile
            {
                get;
                set;
            }

            public String DeviceType
            {
                get;
                set;
            }

            public String ApplicationName
            {
                get;
                set;
            }

            public String ApplicationDisplayName
            {
                get;
                set;
            }

            public String ApplicationDescription
            {
                get;
                set;
            }

            public Boolean IsDefaultApplication
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Orders the profile list so that profiles of the default application come first, then the
        /// rest by application display name, then by profile display name. Example: a default
        /// application "Zeta" sorts before a non-default "Alpha".
        /// </summary>
        private class ProfileInfoComparer : IComparer<ProfileInfo>
        {
            public Int32 Compare(ProfileInfo profile1, ProfileInfo profile2)
            {
                // A null on either side counts as equal, so null entries stay wherever the sort
                // leaves them.
                if (profile1 == null || profile2 == null)
                {
                    return 0;
                }

                if (profile1.IsDefaultApplication)
                {
                    if (!profile2.IsDefaultApplication)
                    {
                        return -1;
                    }
                }
                else if (profile2.IsDefaultApplication)
                {
                    return 1;
                }

                // String.CompareTo compares using the current culture, so the order can vary with
                // the machine's culture settings.
                var applicationCompare = profile1.ApplicationDisplayName.CompareTo(profile2.ApplicationDisplayName);
                if (applicationCompare != 0)
                {
                    return applicationCompare;
                }

                return profile1.ProfileDisplayName.CompareTo(profile2.ProfileDisplayName);
            }
        }

        /// <summary>
        /// Payload for ApplicationListChanged, carrying the pid and the application name taken from
        /// the triggering event.
        /// </summary>
        private class ApplicationListChange
        {
            public String DeviceType
            {
                get;
                set;
            }

            public String ApplicationName
            {
                get;
                set;
            }

            public ApplicationListChange(String pid, String applicationName)
            {
                this.DeviceType = pid;
                this.ApplicationName = applicationName;
            }
        }

        /// <summary>
        /// Reply object for GetApplicationInfo, filled after construction because the update fields
        /// depend on the update manager's answer.
        /// </summary>
        private class ApplicationInfo
        {
            public String Version
            {
                get;
                set;
            }

            public Boolean IsUpdateAvailable
            {
                get;
                set;
            }

            public String UpdateVersion
            {
                get;
                set;
            }
        }
    }
}
