// Stand-in for the extended family's device wrapper process (Agent3), which the service starts from its binary
// directory and which drives the USB devices of that family for it. No such device exists here: this stand-in
// presents one Zalbevan70 (product id 0x4004, nine keys, the first four over its 480 x 116 screen) to the service
// over the message server channel zalbevan7_devices, in the messages the service's ExtendedDevicesMessageHandler
// sends and reads.
//   - the keys' images the service draws arrive with SetDisplayImage, each with its place; the whole screen as drawn
//     so far is written to <temp>/Zalbevan7Agent/out/screen.png, and out/images counts the images;
//   - a key press is made by dropping a file named press-<key> (1 to 9) into <temp>/Zalbevan7Agent/in;
//   - a file named dfu in that folder brings the device up in DFU (firmware-update) mode, as an interrupted update
//     leaves it; it streams again only after ExitDfuMode.
// <temp> is the service's temporary directory (Helpers.GetZalbevanTempDirectory).

namespace Zalbevan7Agent
{
    using System;
    using System.Threading;

    using Zalbevan;

    public static class Program
    {
        public static Int32 Main(String[] args)
        {
            using var agent = new AgentClient();
            using var stopped = new ManualResetEventSlim();
            agent.Stopped += (_, _) => stopped.Set();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };

            if (!agent.Start())
            {
                Console.Error.WriteLine($"Agent3 stand-in: the service's message server '{(global::EvteFen.ServiceStrings.MessageServerName)}' is not there.");
                return 1;
            }

            stopped.Wait();
            return 0;
        }
    }
}
