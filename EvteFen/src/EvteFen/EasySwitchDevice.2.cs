/*
 * Plain data shapes for a switchable device: its id, name, current channel, and the numbered,
 * named channels it offers.
 */
namespace EvteFen
{
    using System;

    public class EasySwitchDevice
    {
        public String DeviceId { get; set; }

        public String DisplayName { get; set; }

        public Int32 Channel { get; set; }

        public EasySwitchChannel[] Channels { get; set; }
    }

    public class EasySwitchChannel
    {
        public Int32 Channel { get; set; }

        public String DisplayName { get; set; }
    }
}
