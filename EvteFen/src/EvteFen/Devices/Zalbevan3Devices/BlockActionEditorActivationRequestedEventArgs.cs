/*
 * Carries the device type, application name, profile name and action name for a request to open an
 * action editor. All four are copied from an ApplicationProfile and an action name once, in the
 * constructor, and only exposed read-only afterwards.
 */
#nullable enable

using System;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public class BlockActionEditorActivationRequestedEventArgs : EventArgs
    {
        private readonly DeviceType _deviceType;
        private readonly String _applicationName;
        private readonly String _profileName;
        private readonly String _actionName;

        public DeviceType DeviceType => this._deviceType;
        public String ApplicationName => this._applicationName;
        public String ProfileName => this._profileName;
        public String ActionName => this._actionName;

        /// <summary>
        /// The profile is dereferenced straight away, so passing null throws a
        /// NullReferenceException here.
        /// </summary>
        public BlockActionEditorActivationRequestedEventArgs(ApplicationProfile applicationProfile, String actionName)
        {
            // Collect information.
            this._deviceType = applicationProfile.DeviceType;
            this._applicationName = applicationProfile.ApplicationName;
            this._profileName = applicationProfile.Name;
            this._actionName = actionName;
        }
    }
}
