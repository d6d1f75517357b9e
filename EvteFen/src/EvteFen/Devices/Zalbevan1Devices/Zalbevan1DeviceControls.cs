/*
 * Defines two fixed lists of control codes for the Zalbevan1 device: one for push buttons and one
 * for rotary controls. The arrays are static and shared by every user of the class. Marking them
 * readonly only fixes which array each field refers to; the elements themselves can still be
 * reassigned.
 */
using Zalbevan;

namespace EvteFen.Devices.Zalbevan1Devices
{
    public class Zalbevan1DeviceControls
    {
        /// <summary>
        /// There are twenty-four button codes: the fifteen numbered buttons come first, then the
        /// nine audio buttons. A position in this array therefore follows that order.
        /// </summary>
        public static readonly DeviceControlCode[] ButtonControlCodes = new DeviceControlCode[]
        {
            ControlCodes.Button01,
            ControlCodes.Button02,
            ControlCodes.Button03,
            ControlCodes.Button04,
            ControlCodes.Button05,
            ControlCodes.Button06,
            ControlCodes.Button07,
            ControlCodes.Button08,
            ControlCodes.Button09,
            ControlCodes.Button10,
            ControlCodes.Button11,
            ControlCodes.Button12,
            ControlCodes.Button13,
            ControlCodes.Button14,
            ControlCodes.Button15,
            ControlCodes.AudioButton01,
            ControlCodes.AudioButton02,
            ControlCodes.AudioButton03,
            ControlCodes.AudioButton04,
            ControlCodes.AudioButton05,
            ControlCodes.AudioButton06,
            ControlCodes.AudioButton07,
            ControlCodes.AudioButton08,
            ControlCodes.AudioButton09
        };

        /// <summary>
        /// There are eleven rotary codes: the nine numbered knobs, then the video jog, then the
        /// audio ring.
        /// </summary>
        public static readonly DeviceControlCode[] EncoderControlCodes = new DeviceControlCode[]
        {
            ControlCodes.Knob01,
            ControlCodes.Knob02,
            ControlCodes.Knob03,
            ControlCodes.Knob04,
            ControlCodes.Knob05,
            ControlCodes.Knob06,
            ControlCodes.Knob07,
            ControlCodes.Knob08,
            ControlCodes.Knob09,
            ControlCodes.VideoJog,
            ControlCodes.AudioRing
        };
    }
}
