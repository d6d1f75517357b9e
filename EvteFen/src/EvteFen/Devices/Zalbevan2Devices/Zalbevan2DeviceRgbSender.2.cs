/*
 * Collects RGB colors per control code and sends them to the device through its MessageSender. The
 * constructor sets the valid code range from the device type. Unsupported types get a None range
 * and a Count of zero, which turns SendAll into a no-op. The Add methods fill a dictionary in
 * which a later color for a code replaces the earlier one. SendAll scales each channel by the
 * current brightness and sends the colors either as one message per code or as one packed buffer.
 */
using System;
using System.Collections.Generic;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public class Zalbevan2DeviceRgbSender
    {
        private class ColorEntry
        {
            private readonly byte r;

            private readonly byte g;

            private readonly byte b;

            public byte R => r;

            public byte G => g;

            public byte B => b;

            public ColorEntry(byte r, byte g, byte b)
            {
                this.r = r;
                this.g = g;
                this.b = b;
            }
        }

        private readonly Zalbevan2Device device;

        /// <summary>
        /// Keyed by control code, so repeated adds for one code keep only the last color; SendAll
        /// emits entries in the dictionary's enumeration order.
        /// </summary>
        private readonly Dictionary<Zalbevan2DeviceControlCode, ColorEntry> samples = new Dictionary<Zalbevan2DeviceControlCode, ColorEntry>();

        private readonly bool perButtonSendMode;

        /// <summary>
        /// The constructor overwrites this default with None for unsupported device types.
        /// </summary>
        private readonly Zalbevan2DeviceControlCode first = (Zalbevan2DeviceControlCode)EmbeddedData.GetIntValue(21);

        private readonly Zalbevan2DeviceControlCode last;

        private readonly int count;

        /// <summary>
        /// Starts at the same embedded value that SetBrightness accepts as its maximum and at which
        /// FixColor stops scaling.
        /// </summary>
        private int brightness = EmbeddedData.GetIntValue(55);

        public Zalbevan2DeviceControlCode First => first;

        public Zalbevan2DeviceControlCode Last => last;

        public int Count => count;

        internal Zalbevan2DeviceRgbSender(Zalbevan2Device device, bool perButtonSendMode)
        {
            this.device = device;
            this.perButtonSendMode = perButtonSendMode;
            var deviceType = (int)device.Type;
            if (deviceType == EmbeddedData.GetIntValue(74))
            {
                last = (Zalbevan2DeviceControlCode)EmbeddedData.GetIntValue(70);
            }
            else if (deviceType == EmbeddedData.GetIntValue(117) || deviceType == EmbeddedData.GetIntValue(111))
            {
                last = (Zalbevan2DeviceControlCode)EmbeddedData.GetIntValue(180);
            }
            else if (deviceType == EmbeddedData.GetIntValue(115))
            {
                last = (Zalbevan2DeviceControlCode)EmbeddedData.GetIntValue(91);
            }
            else
            {
                // Unsupported devices return here before Count is computed, leaving it at the
                // embedded value set just above, and log a warning instead of throwing.
                first = Zalbevan2DeviceControlCode.None;
                last = Zalbevan2DeviceControlCode.None;
                count = EmbeddedData.GetIntValue(0);
                Tracer.Warning("Zalbevan2DeviceRgbSender() ctor: Unsupported device type (" + device.Type + ").");
                return;
            }
            // Count is the inclusive span from First to Last, plus an embedded value.
            count = (int)Last - (int)First + EmbeddedData.GetIntValue(1);
        }

        public void SetBrightness(int brightness)
        {
            // Values outside the allowed range are ignored without any warning, so the previous
            // brightness stays.
            if (brightness >= EmbeddedData.GetIntValue(0) && brightness <= EmbeddedData.GetIntValue(55))
            {
                this.brightness = brightness;
            }
        }

        public int GetBrightness()
        {
            return brightness;
        }

        public void Reset()
        {
            samples.Clear();
        }

        public void AddOne(Zalbevan2DeviceControlCode controlCode, byte r, byte g, byte b)
        {
            // Codes outside First..Last are logged and dropped instead of throwing, which lets
            // AddRange pass wider ranges without failing.
            if (controlCode < First || controlCode > Last)
            {
                Tracer.Warning("Zalbevan2DeviceRgbSender.AddOne() error: Unknown control code (" + controlCode + ").");
                return;
            }

            samples[controlCode] = new ColorEntry(r, g, b);
        }

        public void AddOne(Zalbevan2DeviceControlCode controlCode, uint rgb)
        {
            AddOne(controlCode, rgb.GetR(), rgb.GetG(), rgb.GetB());
        }

        public void AddOne(Zalbevan2DeviceControlCode controlCode, BitmapColor color)
        {
            AddOne(controlCode, color.R, color.G, color.B);
        }

        public void AddRange(Zalbevan2DeviceControlCode controlCodeFirst, Zalbevan2DeviceControlCode controlCodeLast,
                             byte r, byte g, byte b)
        {
            // The range is inclusive, and each code still goes through AddOne's range check; when
            // controlCodeFirst is greater than controlCodeLast, nothing is added.
            for (var controlCode = controlCodeFirst; controlCode <= controlCodeLast;
                 controlCode = (Zalbevan2DeviceControlCode)((int)controlCode + EmbeddedData.GetIntValue(1)))
            {
                AddOne(controlCode, r, g, b);
            }
        }

        public void AddRange(Zalbevan2DeviceControlCode controlCodeFirst, Zalbevan2DeviceControlCode controlCodeLast,
                             uint rgb)
        {
            AddRange(controlCodeFirst, controlCodeLast, rgb.GetR(), rgb.GetG(), rgb.GetB());
        }

        public void AddRange(Zalbevan2DeviceControlCode controlCodeFirst, Zalbevan2DeviceControlCode controlCodeLast,
                             BitmapColor color)
        {
            AddRange(controlCodeFirst, controlCodeLast, color.R, color.G, color.B);
        }

        public void AddAll(byte r, byte g, byte b)
        {
            for (var controlCode = First; controlCode <= Last;
                 controlCode = (Zalbevan2DeviceControlCode)((int)controlCode + EmbeddedData.GetIntValue(1)))
            {
                AddOne(controlCode, r, g, b);
            }
        }

        public void AddAll(uint rgb)
        {
            AddAll(rgb.GetR(), rgb.GetG(), rgb.GetB());
        }

        public void AddAll(BitmapColor color)
        {
            AddAll(color.R, color.G, color.B);
        }

        public void SendAll(bool resetAfterSend = true)
        {
            // Channels pass through unchanged when brightness is negative or at or above its
            // maximum. Otherwise each channel is multiplied by brightness, divided by an embedded
            // float and rounded to a byte.
            byte FixColor(byte channel)
            {
                if (brightness < EmbeddedData.GetIntValue(0) || brightness >= EmbeddedData.GetIntValue(55))
                {
                    return channel;
                }

                return (byte)Math.Round(brightness * (float)channel / EmbeddedData.GetFloatValue(2));
            }

            // A zero Count means the device type was unsupported, so the send returns quietly; an
            // empty sample set is logged instead.
            if (Count == 0)
            {
                return;
            }

            if (samples.Count == 0)
            {
                Tracer.Warning("Zalbevan2DeviceRgbSender.SendAll() nothing to send.");
                return;
            }

            // In per-button mode each entry gets its own buffer holding the code and then R, G and
            // B at fixed positions, sent in a separate SetRgb call. This path returns before the
            // reset step, so the samples stay and resetAfterSend has no effect here.
            if (perButtonSendMode)
            {
                foreach (var pair in samples)
                {
                    var data = new byte[EmbeddedData.GetIntValue(18)];
                    data[EmbeddedData.GetIntValue(0)] = (byte)pair.Key;
                    data[EmbeddedData.GetIntValue(1)] = FixColor(pair.Value.R);
                    data[EmbeddedData.GetIntValue(9)] = FixColor(pair.Value.G);
                    data[EmbeddedData.GetIntValue(13)] = FixColor(pair.Value.B);
                    device.MessageSender.SetRgb(data);
                }

                return;
            }

            // In packed mode every entry takes one fixed-size stride, holding the code followed by
            // R, G and B. The index advances after each byte, so the entries sit back to back in a
            // single buffer.
            var buttonData = new byte[samples.Count * EmbeddedData.GetIntValue(18)];
            var i = EmbeddedData.GetIntValue(0);
            foreach (var pair in samples)
            {
                buttonData[i] = (byte)pair.Key;
                i += EmbeddedData.GetIntValue(1);
                buttonData[i] = FixColor(pair.Value.R);
                i += EmbeddedData.GetIntValue(1);
                buttonData[i] = FixColor(pair.Value.G);
                i += EmbeddedData.GetIntValue(1);
                buttonData[i] = FixColor(pair.Value.B);
                i += EmbeddedData.GetIntValue(1);
            }

            // The whole packed set goes out in one call, and only then are the samples cleared if
            // resetAfterSend is true.
            device.MessageSender.SetRgb(buttonData);
            if (resetAfterSend)
            {
                Reset();
            }
        }
    }
}
