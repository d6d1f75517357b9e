/*
 * Immutable event-argument types that describe changes to device and application state. Each
 * stores its constructor arguments in readonly fields exposed through getter-only properties, so a
 * handler can't alter what the sender passed. The lock, state and current-application classes
 * derive from BaseApplicationEventArgs and inherit its device type and application name, adding at
 * most one value each. The device-state, removal, sync-request and follow-mode classes derive from
 * EventArgs directly and carry their own fields.
 */
namespace EvteFen {
    using System;

    /// <summary>
    /// Adds to the base device type and application name a flag telling whether the locked
    /// application is the default one.
    /// </summary>
    public class ApplicationLockChangedEventArgs : BaseApplicationEventArgs {
        private readonly Boolean isDefaultApplication;

        public Boolean IsDefaultApplication {
            get { return this.isDefaultApplication; }
        }

        public ApplicationLockChangedEventArgs(DeviceType deviceType, String applicationName, Boolean isDefaultApplication)
            : base(deviceType, applicationName) {
            this.isDefaultApplication = isDefaultApplication;
        }
    }

    /// <summary>
    /// Adds a mode name to the base pair; the name is stored as given, with no check for null or
    /// empty.
    /// </summary>
    public class ApplicationStateChangedEventArgs : BaseApplicationEventArgs {
        private readonly String modeName;

        public String ModeName {
            get { return this.modeName; }
        }

        public ApplicationStateChangedEventArgs(DeviceType deviceType, String applicationName, String modeName)
            : base(deviceType, applicationName) {
            this.modeName = modeName;
        }
    }

    /// <summary>
    /// Shared base for the application events; it isn't abstract, so it can also be created on its
    /// own with only a device type and an application name.
    /// </summary>
    public class BaseApplicationEventArgs : EventArgs {
        private readonly DeviceType deviceType;

        private readonly String applicationName;

        public DeviceType DeviceType {
            get { return this.deviceType; }
        }

        public String ApplicationName {
            get { return this.applicationName; }
        }

        public BaseApplicationEventArgs(DeviceType deviceType, String applicationName) {
            this.deviceType = deviceType;
            this.applicationName = applicationName;
        }
    }

    /// <summary>
    /// Carries only the base pair; its type alone tells this event apart from the other application
    /// events.
    /// </summary>
    public class CurrentApplicationChangedEventArgs : BaseApplicationEventArgs {
        public CurrentApplicationChangedEventArgs(DeviceType deviceType, String applicationName)
            : base(deviceType, applicationName) {
        }
    }

    /// <summary>
    /// Wraps the single DeviceState value passed in by the sender.
    /// </summary>
    public class DeviceStateChangedEventArgs : EventArgs {
        private readonly DeviceState deviceState;

        public DeviceState DeviceState {
            get { return this.deviceState; }
        }

        public DeviceStateChangedEventArgs(DeviceState deviceState) {
            this.deviceState = deviceState;
        }
    }

    /// <summary>
    /// Identifies the removed device by its type and id only; no DeviceState is carried.
    /// </summary>
    public class DeviceStateRemovedEventArgs : EventArgs {
        private readonly DeviceType deviceType;
        private readonly String deviceId;

        public DeviceType DeviceType {
            get { return this.deviceType; }
        }

        public String DeviceId {
            get { return this.deviceId; }
        }

        public DeviceStateRemovedEventArgs(DeviceType deviceType, String deviceId) {
            this.deviceType = deviceType;
            this.deviceId = deviceId;
        }
    }

    /// <summary>
    /// Bundles the five values of a sync request as passed; the request type is a plain string with
    /// no validation here, and any of the string fields may be null.
    /// </summary>
    public class DeviceStateSyncRequestEventArgs : EventArgs {
        private readonly String requestType;

        private readonly DeviceType deviceType;

        private readonly String applicationName;

        private readonly String profileName;

        private readonly String modeName;

        public String RequestType {
            get { return this.requestType; }
        }

        public DeviceType DeviceType {
            get { return this.deviceType; }
        }

        public String ApplicationName {
            get { return this.applicationName; }
        }

        public String ProfileName {
            get { return this.profileName; }
        }

        public String ModeName {
            get { return this.modeName; }
        }

        public DeviceStateSyncRequestEventArgs(String requestType, DeviceType deviceType, String applicationName, String profileName, String modeName) {
            this.requestType = requestType;
            this.deviceType = deviceType;
            this.applicationName = applicationName;
            this.profileName = profileName;
            this.modeName = modeName;
        }
    }

    /// <summary>
    /// Carries the new on or off value of follow-active-application for one device type.
    /// </summary>
    public class FollowActiveApplicationModeChangedEventArgs : EventArgs {
        private readonly DeviceType deviceType;

        private readonly Boolean followActiveApplication;

        public DeviceType DeviceType {
            get { return this.deviceType; }
        }

        public Boolean FollowActiveApplication {
            get { return this.followActiveApplication; }
        }

        public FollowActiveApplicationModeChangedEventArgs(DeviceType deviceType, Boolean followActiveApplication) {
            this.deviceType = deviceType;
            this.followActiveApplication = followActiveApplication;
        }
    }
}
