namespace EvteFen
{
    using System;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// Restarts the service process: a detached shell asks this process to end (SIGTERM, on which the
    /// host stops and disposes the service), waits until it has ended and starts it again with the
    /// same command line.
    /// </summary>
    public static class ServiceTool
    {
        public static Boolean RestartService()
        {
            try
            {
                var processPath = Environment.ProcessPath;
                // Started by the dotnet host, the first argument is the service's assembly.
                var commandLineArgs = Environment.GetCommandLineArgs();
                var isDotnetHost = System.IO.Path.GetFileNameWithoutExtension(processPath).Equals("dotnet", StringComparison.OrdinalIgnoreCase);
                var arguments = (isDotnetHost ? commandLineArgs : commandLineArgs.Skip(1)).Select(Quote);
                var command = $"kill -TERM {Environment.ProcessId}; while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 0.2; done; exec {Quote(processPath)} {String.Join(" ", arguments)}";

                var startInfo = new ProcessStartInfo("/bin/sh")
                {
                    UseShellExecute = false,
                };
                startInfo.ArgumentList.Add("-c");
                startInfo.ArgumentList.Add(command);
                Process.Start(startInfo);

                Tracer.Trace("ServiceTool.RestartService(): the service restarts once this process ends");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ServiceTool.RestartService(): failed to restart the service");
                return false;
            }
        }

        private static String Quote(String value) => "'" + value.Replace("'", "'\\''") + "'";
    }
}
