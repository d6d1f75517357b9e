// Stand-in for a touch console (Zalbevan2) on the service's emulator path: runs the simulated device (see
// SimulatedDevice.cs) until stdin ends or reads `quit`, printing each device message the service sends and
// whether it was answered.
//   Zalbevan2Simulator [--runtime <folder>]   (default: the runtime folder of the service's data directory)

namespace Zalbevan2Simulator
{
    using System;
    using System.IO;

    using Zalbevan;

    public static class Program
    {
        public static Int32 Main(String[] args)
        {
            var index = Array.IndexOf(args, "--runtime");
            var runtimeDirectory = index >= 0 && index + 1 < args.Length
                ? args[index + 1]
                : Path.Combine(Helpers.GetZalbevanDataDirectory(), Constants.ZalbevanEmulatorFolder);

            using var device = new SimulatedDevice(runtimeDirectory);
            device.Received += (message, answered) =>
                Console.WriteLine($"command 0x{message[1]:X2} ({message.Length} bytes) {(answered ? "answered" : "not answered")}");
            Console.WriteLine($"listening on 127.0.0.1:{device.Port}, port file {device.PortFile}");

            String line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
            }

            return 0;
        }
    }
}
