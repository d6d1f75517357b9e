namespace Zalbevan
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;

    using BeldaZo.Native;

    /// <summary>
    /// The service's start: creates the native layer with its desktop interface (NativeGui), starts
    /// it, creates and starts the service, and runs until it is stopped (Ctrl+C, SIGTERM or the control
    /// bus Stop), then disposes it. The command line reaches the service as it is: the service reads
    /// its arguments from the process's command line itself.
    /// </summary>
    public static class Program
    {
        public static Int32 Main(String[] args)
        {
            Tracer.Trace($"Zalbevan service host: starting with {args.Length} argument(s)");

            using (var stopRequested = new ManualResetEventSlim(false))
            {
                var nativeGui = new global::NativeMac.Native.NativeGui();
                var nativeApi = new NativeAppMac(nativeGui);
                nativeApi.Start();

                var exitCode = 0;
                using (var service = new EvteFen(nativeApi))
                {
                    service.Stopped += (sender, e) => stopRequested.Set();

                    Console.CancelKeyPress += (sender, e) =>
                    {
                        e.Cancel = true;
                        stopRequested.Set();
                    };

                    using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
                    {
                        context.Cancel = true;
                        stopRequested.Set();
                    }))
                    {
                        if (service.Start())
                        {
                            Tracer.Trace("Zalbevan service host: the service is running");
                            stopRequested.Wait();
                            Tracer.Trace("Zalbevan service host: stopping the service");
                        }
                        else
                        {
                            Tracer.Error("Zalbevan service host: the service failed to start");
                            exitCode = 1;
                        }
                    }
                }

                nativeApi.Stop();
                Tracer.Trace("Zalbevan service host: stopped");
                return exitCode;
            }
        }
    }
}
