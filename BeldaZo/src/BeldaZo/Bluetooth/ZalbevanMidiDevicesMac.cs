/*
 * Finds MIDI devices through CoreMidi and reports the indexes and names of those that are online,
 * with a device's category set by its name property. Each lookup walks the indexes
 * 0..Midi.DeviceCount-1 and asks GetEndpoint for the first entity's first source or destination.
 * GetEndpoint returns null when the category does not match, and that device is skipped. IsOnline
 * then reads the device's offline property by the same index. Indexes and names are read again on
 * every call, so results can differ between calls as devices come and go.
 */
using System;
using System.Collections.Generic;
using Foundation;
using Zalbevan;
using Zalbevan.Midi;
using CoreMidi;

namespace BeldaZo.Bluetooth {
    using Midi = CoreMidi.Midi;
    public class ZalbevanMidiDevicesMac: IZalbevanMidiDevices {
        public enum DeviceCategory {
            NONE,
            ZALBEVAN,
            CT_LIVE,
            ALL
        }
        /// <summary>
        /// Assigned only in the constructor; if creating the client throws, the exception is traced
        /// and this field keeps its default null, which Client then returns.
        /// </summary>
        private CoreMidi.MidiClient _client;
        /// <summary>
        /// Member names are lowercase because GetMidiProperty uses ToString() of the value as the
        /// property dictionary key, so renaming a member changes which key is looked up.
        /// </summary>
        public enum MidiPropertyType {
            name,
            offline
        }
        public enum MidiPortType {
            INPUT,
            OUTPUT,
            /// <summary>
            /// The k-prefixed members are aliases with the same underlying values, so comparing to
            /// INPUT also matches kMidiPortTypeIn.
            /// </summary>
            kMidiPortTypeIn = INPUT,
            kMidiPortTypeOut = OUTPUT
        }

        public ZalbevanMidiDevicesMac()
        {
            try {
                if (!this.CreateMidiClient(out this._client, "ZalbevanMidi")) {
                    Tracer.Trace("MidiDevicesMac.Init: Failed to CreateMidiClient!", TraceType.Error);
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace("MidiDevicesMac.Init - exception:", ex);
            }

        }
        

        public MidiClient Client {
            get {
                return this._client;
            }
        }

        private bool CreateMidiClient(out MidiClient client, string name)
        {
            client = new MidiClient(name);
            return client != null;
        }

        /// <summary>
        /// Only entity 0 and its first source or destination are looked at. A null device gives
        /// null endpoints and a NONE category, so this returns null unless the wanted category is
        /// ALL. With ALL, the result is the first-entity endpoint, which can itself be null when
        /// that entity has no port of the requested type.
        /// </summary>
        private MidiEndpoint GetEndpoint(MidiDevice device, MidiPortType type, DeviceCategory wantedcategory)
        {
            MidiEntity midiEntity = device?.GetEntity(0);
            MidiEndpoint source = midiEntity?.GetSource(0);
            MidiEndpoint destination = midiEntity?.GetDestination(0);

            if (wantedcategory == DeviceCategory.ALL || GetDeviceCategory(device) == wantedcategory) {
                if (type == MidiPortType.INPUT) {
                    return source;
                } 

                return destination;
            }

            return null;
        }

        public int GetFirstInputDeviceIndex()
        {
            for (var i = 0; i < Midi.DeviceCount; i++)
            {
                var device = Midi.GetDevice(i);
                // The switch on null skips devices whose category is not ZALBEVAN or that have no
                // first-entity source.
                switch (GetEndpoint(device, MidiPortType.INPUT, ZalbevanMidiDevicesMac.DeviceCategory.ZALBEVAN)) {
                    case null:
                        continue;
                }

                // IsOnline fetches the device again by index rather than reusing the device above.
                if (!IsOnline(i))
                {
                    continue;
                }

                return i;
            }

            // -1 means no online ZALBEVAN device with a first-entity source was found, including
            // when there are no devices.
            return -1;
        }
        public int GetFirstOutputDeviceIndex()
        {
            // Mirrors GetFirstInputDeviceIndex but checks the first-entity destination instead of
            // the source.
            for (var i = 0; i < Midi.DeviceCount; i++)
            {
                var device = Midi.GetDevice(i);
                switch (GetEndpoint(device, MidiPortType.OUTPUT, ZalbevanMidiDevicesMac.DeviceCategory.ZALBEVAN)) {
                    case null:
                        continue;
                }

                if (!IsOnline(i))
                {
                    continue;
                }

                return i;
            }

            return -1;
        }

        /// <summary>
        /// Example: device 0 is named something else, device 1 is "Zalbevan CT" but offline, and
        /// device 2 is "Zalbevan Live" and online with a source; the result is [2], and
        /// GetFirstInputDeviceIndex returns 2.
        /// </summary>
        public int[] GetInputDeviceIndexes()
        {
            List<int> result = new List<int>();
            for (int i = 0; i < Midi.DeviceCount; i++) {
                MidiDevice device = Midi.GetDevice(i);
                switch (GetEndpoint(device, MidiPortType.INPUT, ZalbevanMidiDevicesMac.DeviceCategory.ZALBEVAN)) {
                    case null:
                        continue;
                }

                if (!IsOnline(i))
                {
                    continue;
                }

                result.Add(i);
            }

            return result.ToArray();
        }

        public int[] GetOutputDeviceIndexes()
        {
            List<int> result = new List<int>();
            for (int i = 0; i < Midi.DeviceCount; i++)
            {
                MidiDevice device = Midi.GetDevice(i);
                switch (GetEndpoint(device, MidiPortType.OUTPUT, ZalbevanMidiDevicesMac.DeviceCategory.ZALBEVAN)) {
                    case null:
                        continue;
                }

                if (!IsOnline(i))
                {
                    continue;
                }

                result.Add(i);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns null when the device is null, when the key is absent, or when the value is null;
        /// otherwise it returns the value's string form.
        /// </summary>
        public static string GetMidiProperty(MidiPropertyType type, MidiDevice device) {
            string result = null;
            if (device != null) {
                result = device.GetDictionaryProperties(true).ValueForKey((NSString)type.ToString())?.ToString();
            }
            return result;
        }

        /// <summary>
        /// Name matching ignores case and must be exact; any other name, or a device with no name,
        /// falls to NONE and is never matched by the ZALBEVAN lookups.
        /// </summary>
        private DeviceCategory GetDeviceCategory(MidiDevice device)
        {
            var name = GetMidiProperty(MidiPropertyType.name, device);
            switch (name)
            {
                case null:
                    break;
                default:
                    // "Zalbevan Live" and "Zalbevan CT" both map to ZALBEVAN, while "Zalbevan Live-S"
                    // maps to CT_LIVE, so the index methods below never report an Live-S device.
                    if (name.EqualsNoCase("Zalbevan Live")) {                        
                        return DeviceCategory.ZALBEVAN;
                    }
                    else if (name.EqualsNoCase("Zalbevan CT")) {
                        return DeviceCategory.ZALBEVAN;
                    }
                    else if (name.EqualsNoCase("Zalbevan Live-S"))
                    {
                        // A fourth literal name below also maps to CT_LIVE.
                        return DeviceCategory.CT_LIVE;
                    }
                    else if (name.EqualsNoCase("UNKNOWN_DEVICE_NAME"))
                    {
                        return DeviceCategory.CT_LIVE;
                    }

                    break;
            }

            return DeviceCategory.NONE;
        }
        /// <summary>
        /// Lazy: endpoints are read only as the caller enumerates, and offline destinations are
        /// left out of the display names.
        /// </summary>
        public static IEnumerable<string> EnumerateiOsMidiOutputs() {
            foreach (MidiEndpoint midiEndpoint in GetDestinationMidiEndPoints())
            {
                if (midiEndpoint.Offline) {
                    continue;
                }

                yield return midiEndpoint.DisplayName;
            }
        }
        /// <summary>
        /// Unlike GetEndpoint, this walks every entity and every destination. It yields the
        /// endpoints of regular devices first and then those of external devices, so external ones
        /// always come after.
        /// </summary>
        public static IEnumerable<MidiEndpoint> GetDestinationMidiEndPoints() {
            for (int i = 0; i < Midi.DeviceCount; i++) {
                foreach (MidiEndpoint midiEndpoint in GetDestinationsForDevice(Midi.GetDevice(i))) {
                    yield return midiEndpoint;
                }
            }

            for (int j = 0; j < Midi.ExternalDeviceCount; j++)
            {
                foreach (MidiEndpoint midiEndpoint in GetDestinationsForDevice(Midi.GetExternalDevice(j)))
                {
                    yield return midiEndpoint;
                }
            }
        }

        /// <summary>
        /// The device is dereferenced directly, so it must be non-null; a device with zero entities
        /// yields nothing.
        /// </summary>
        private static IEnumerable<MidiEndpoint> GetDestinationsForDevice(MidiDevice device) { 
            for (int i = 0; i < device.EntityCount; i++)
            {
                MidiEntity entity = device.GetEntity(i);
                for (int j = 0; j < entity.Destinations; j++)
                {
                    yield return entity.GetDestination(j);
                }
            }
        }

        public static bool IsOnline(int inDeviceIndex) {
            var offlineText = ZalbevanMidiDevicesMac.GetMidiProperty(ZalbevanMidiDevicesMac.MidiPropertyType.offline, Midi.GetDevice(inDeviceIndex));
            int offline;
            // A missing or non-numeric property makes TryParse fail and leave offline at 0, which
            // counts as online; only text that parses to exactly 1 counts as offline. For example,
            // "1" is offline, while "0", "2" or a missing value is online.
            int.TryParse(offlineText, out offline);

            // IF THE OFFLINE VALUE IS NOT '1 (True)' WE ARE ONLINE.

            return offline != 1;
        }

        /// <summary>
        /// Uses ALL, so every online device with a first-entity port of the given type is listed,
        /// not only Zalbevan ones; devices without a name are dropped, so this array's positions
        /// need not line up with device indexes.
        /// </summary>
        public string[] GetInputOrOutputDeviceNames(MidiPortType type) {
            string name = null;
            List<string> result = new List<string>();
            for (int i = 0; i < Midi.DeviceCount; i++)
            {
                MidiDevice device = Midi.GetDevice(i);
                switch (GetEndpoint(device, type, ZalbevanMidiDevicesMac.DeviceCategory.ALL)) {
                    case null:
                        continue;
                }

                if (!IsOnline(i)) {
                    continue;
                }

                // The name is read again here rather than kept from the category check, since with
                // ALL the category is not used.
                name = GetMidiProperty(MidiPropertyType.name, device);
                if (string.IsNullOrEmpty(name)) {
                    continue;
                }

                result.Add(name);
            }

            return result.ToArray();
        }

        public string[] GetInputDeviceNames() {
            return this.GetInputOrOutputDeviceNames(MidiPortType.INPUT);
        }
        public string[] GetOutputDeviceNames() {
            return this.GetInputOrOutputDeviceNames(MidiPortType.OUTPUT);
        }
    }
}
