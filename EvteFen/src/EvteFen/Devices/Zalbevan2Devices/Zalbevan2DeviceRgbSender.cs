/*
 * Collects colors for device controls and sends them to the device in one RGB message or in one
 * message per control. The constructor fixes the range of accepted control codes from the device
 * type, starting at Knob1. An unknown type sets the range to None and Count to zero, which makes
 * SendAll return at once. Every Add method stores colors through the single-color AddOne and its
 * range check, keeping one color per control code in a dictionary. SendAll scales each channel by
 * the brightness and writes four bytes per control: the code, then red, green and blue.
 */
using System;
using System.Collections.Generic;

namespace EvteFen.Devices.Zalbevan2Devices 
{
    public class Zalbevan2DeviceRgbSender
    {
        // Private Readonly Fields

        private readonly Zalbevan2Device _zalbevan2Device;
        private readonly Dictionary<Zalbevan2DeviceControlCode, RgbColor> _rgbColors = new Dictionary<Zalbevan2DeviceControlCode, RgbColor>();
        private readonly Boolean _onlyOneMessageSend;
        private readonly Zalbevan2DeviceControlCode _controlCodeFirst = Zalbevan2DeviceControlCode.Knob1;
        private readonly Zalbevan2DeviceControlCode _controlCodeLast;
        private readonly Int32 _count;

        // Public Readonly Properties

        public Zalbevan2DeviceControlCode First => _controlCodeFirst;

        public Zalbevan2DeviceControlCode Last => _controlCodeLast;

        public Int32 Count => _count;

        // Constructors

        internal Zalbevan2DeviceRgbSender(Zalbevan2Device zalbevan2Device, Boolean onlyOneMessageSend)
        {
            _zalbevan2Device = zalbevan2Device;
            _onlyOneMessageSend = onlyOneMessageSend;
            switch (_zalbevan2Device.Type)
            {
                case DeviceType.Zalbevan2:
                    _controlCodeLast = Zalbevan2DeviceControlCode.TouchButton369;
                    break;

                case DeviceType.ZalbevanLive:
                case DeviceType.ZalbevanLiveS:
                    _controlCodeLast = Zalbevan2DeviceControlCode.Button385;
                    break;

                case DeviceType.IxtelinStreamController:
                    _controlCodeLast = Zalbevan2DeviceControlCode.Touch15;
                    break;

                default:
                    _controlCodeFirst = Zalbevan2DeviceControlCode.None;
                    _controlCodeLast = Zalbevan2DeviceControlCode.None;
                    _count = 0;
                    Tracer.Warning($"{nameof(Zalbevan2DeviceRgbSender)}: Unknown device type {_zalbevan2Device.Type}");
                    return;
            }

            // Both ends are included, so Count is the number of control codes from Knob1 through
            // Last.
            _count = _controlCodeLast - _controlCodeFirst + 1;
        }

        // Private Fields

        private Int32 _brightness = 94;

        // Public Methods

        public void SetBrightness(Int32 brightness)
        {
            // Values outside 0 to 94 are ignored without a warning, and the previous brightness
            // stays.
            if (brightness < 0 || brightness > 94)
            {
                return;
            }

            _brightness = brightness;
        }

        public Int32 GetBrightness() => _brightness;

        public void Reset() => _rgbColors.Clear();

        public void AddOne(Zalbevan2DeviceControlCode controlCode, Byte r, Byte g, Byte b)
        {
            // Codes outside First to Last are logged and dropped. Because colors are stored by
            // key, a second color for the same code replaces the first.
            if (controlCode < First || controlCode > Last)
            {
                Tracer.Warning($"{nameof(Zalbevan2DeviceControlCode)} {controlCode} was not found");
                return;
            }

            _rgbColors[controlCode] = new RgbColor(r, g, b);
        }

        public void AddOne(Zalbevan2DeviceControlCode controlCode, UInt32 rgb)
            => AddOne(controlCode, rgb.GetR(), rgb.GetG(), rgb.GetB());

        public void AddOne(Zalbevan2DeviceControlCode controlCode, BitmapColor color) 
            => AddOne(controlCode, color.R, color.G, color.B);

        public void AddRange(Zalbevan2DeviceControlCode controlCodeFirst, Zalbevan2DeviceControlCode controlCodeLast, Byte r, Byte g, Byte b)
        {
            // Steps through every enum value between the two codes, and each value passes AddOne's
            // range check. If the first code is above the last, nothing is added.
            for (var i = controlCodeFirst; i <= controlCodeLast; i = i + 1)
            {
                AddOne(i, r, g, b);
            }
        }

        public void AddRange(Zalbevan2DeviceControlCode controlCodeFirst, Zalbevan2DeviceControlCode controlCodeLast, UInt32 rgb)
            => AddRange(controlCodeFirst, controlCodeLast, rgb.GetR(), rgb.GetG(), rgb.GetB());

        public void AddRange(Zalbevan2DeviceControlCode controlCodeFirst, Zalbevan2DeviceControlCode controlCodeLast, BitmapColor color) 
            => AddRange(controlCodeFirst, controlCodeLast, color.R, color.G, color.B);

        public void AddAll(Byte r, Byte g, Byte b)
        {
            for (var i = First; i <= Last; i = i + 1)
            {
                AddOne(i, r, g, b);
            }
        }

        public void AddAll(UInt32 rgb)
            => AddAll(rgb.GetR(), rgb.GetG(), rgb.GetB());

        public void AddAll(BitmapColor color) 
            => AddAll(color.R, color.G, color.B);

        public void SendAll(Boolean resetAfterSend = true)
        {
            // Count is zero only for an unknown device type, as set in the constructor.
            if (Count == 0)
            {
                return;
            }

            if (_rgbColors.Count == 0)
            {
                Tracer.Warning($"{nameof(Zalbevan2DeviceRgbSender)}: No RGB values found");
                return;
            }

            // Per-control mode sends a separate four-byte message for each stored color.
            if (_onlyOneMessageSend)
            {
                foreach (var rgbColor in _rgbColors)
                {
                    _zalbevan2Device.MessageSender.SetRgb(new Byte[]
                                                           {
                                                               (Byte)rgbColor.Key, FixColor(rgbColor.Value.R),
                                                               FixColor(rgbColor.Value.G), FixColor(rgbColor.Value.B)
                                                           });
                }

                return;
            }

            // Batch mode packs all colors into one buffer with four bytes per control, so three
            // stored colors give a twelve-byte message.
            var buffer = new Byte[_rgbColors.Count * 4];
            var index = 0;
            foreach (var rgbColor in _rgbColors)
            {
                // The control code is written as its value cast to a byte.
                buffer[index] = (Byte)rgbColor.Key;
                index = index + 1;
                buffer[index] = FixColor(rgbColor.Value.R);
                index = index + 1;
                buffer[index] = FixColor(rgbColor.Value.G);
                index = index + 1;
                buffer[index] = FixColor(rgbColor.Value.B);
                index = index + 1;
            }

            _zalbevan2Device.MessageSender.SetRgb(buffer);

            if (resetAfterSend)
            {
                Reset();
            }

            return;

            // Local function

            Byte FixColor(Byte channel)
            {
                // At 94 or more the channel is returned as is. Below that it is scaled by
                // brightness / 94 and rounded with Math.Round's default to-even rule. At
                // brightness 47, a channel of 200 becomes 100, and 255 becomes 127.5, which rounds
                // to 128.
                if (_brightness < 0 || _brightness >= 94)
                {
                    return channel;
                }

                return (Byte)Math.Round(_brightness * (Single)channel / 94f);
            }
        }

        /// <summary>
        /// An immutable red, green and blue triple, stored per control code until SendAll reads it.
        /// </summary>
        private class RgbColor
        {
            // Private Readonly Fields

            private readonly Byte _r;
            private readonly Byte _g;
            private readonly Byte _b;

            // Public Readonly Properties

            public Byte R => _r;

            public Byte G => _g;

            public Byte B => _b;

            // Constructors

            public RgbColor(Byte r, Byte g, Byte b)
            {
                _r = r;
                _g = g;
                _b = b;
            }
        }
    }
}
