/*
 * Drives a separate installer executable. Start launches it with admin rights, waits for the
 * process-start event, then connects a raw client to the "ZalbevanInstaller" endpoint and
 * subscribes to disconnect and message events. Install and uninstall requests go out as
 * "operation:path" UTF-8 messages, and the caller blocks on an auto-reset handle that the message
 * or disconnect handler sets, with the reply kept in _response. Each command and reply is also
 * written to a timestamped file under the log directory. Stop unsubscribes, disconnects and stops
 * the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Zalbevan;
using Zalbevan.LogiConnection;
using EvteFen;

internal class InstallationManager
{
    /// <summary>
    /// Milliseconds; also reused as the timeout for each install or uninstall reply.
    /// </summary>
    private const Int32 QualifiedProcessStartTimeout = 30000;
    /// <summary>
    /// With a 500 ms delay, 10 attempts give about 5 seconds of connection retries after the
    /// process reports start.
    /// </summary>
    private const Int32 ConnectAttemptCount = 10;
    private const Int32 ConnectAttemptDelay = 500;

    private readonly ChildProcessRunner _processRunner;
    private readonly LogiConnectionRawClient _client;
    /// <summary>
    /// _waitHandle is set by the process-start event and _responseWaitHandle by a reply or a
    /// disconnect. Both auto-reset, so each Set releases one wait.
    /// </summary>
    private readonly EventWaitHandle _waitHandle;
    private readonly EventWaitHandle _responseWaitHandle;

    /// <summary>
    /// Holds the last reply text: "failed" after a disconnect, or "unknown" if the message is not
    /// valid UTF-8. It is written from event handlers.
    /// </summary>
    private String _response;

    public InstallationManager()
    {
        this._processRunner = new ChildProcessRunner();
        this._client = new LogiConnectionRawClient();
        this._waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        this._responseWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
    }

    public Boolean Start()
    {
        // Returns true without reconnecting when the process is already running.
        if (this._processRunner.IsRunning)
        {
            return true;
        }

        var executablePath = Path.Combine(Helpers.GetZalbevanBinaryDirectory(), Helpers.IsWindows() ? "ZalbevanInstaller.exe" : "ZalbevanInstaller");
        if (IoHelpers.FileExists(executablePath) == false)
        {
            Tracer.Error("Executable doesn't exist");
            return false;
        }

        // Clears any stale signal so the wait below waits only for this start.
        this._waitHandle.Reset();

        this._processRunner.ProcessStartCompleted += this.OnProcessStartCompleted;
        this._processRunner.AdminRightsRequired = true;
        this._processRunner.Start(
            executablePath,
            null,
            Helpers.IsDebugBuild() ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Hidden);
        this._processRunner.KeepRunning = false;

        // The wait's result is not checked; after at most 30 seconds, IsRunning decides success
        // instead.
        this._waitHandle.WaitOne(QualifiedProcessStartTimeout);
        this._processRunner.ProcessStartCompleted -= this.OnProcessStartCompleted;

        if (this._processRunner.IsRunning == false || ConnectToServer() == false)
        {
            Tracer.Error("Failed to connect to server");
            this._processRunner.Stop();
            return false;
        }

        this._client.ClientDisconnected += this.OnDisconnected;
        this._client.MessageReceived += this.OnMessageReceived;
        Tracer.Trace("Started installation manager service OK");
        return true;

        Boolean ConnectToServer()
        {
            Tracer.Error("Connecting to installer server");

            for (var attempt = 0; attempt < ConnectAttemptCount; attempt++)
            {
                // Sleeps before each attempt, so the first connect happens 500 ms after start.
                Helpers.Sleep(ConnectAttemptDelay);
                if (this._client.Connect("ZalbevanInstaller"))
                {
                    return true;
                }
            }

            Tracer.Error("Failed to connect to installer server");
            return false;
        }
    }

    private void OnProcessStartCompleted(Object sender, ChildProcessRunnerStartCompletedEventArgs args) => this._waitHandle.Set();

    public Boolean Stop()
    {
        this._client.ClientDisconnected -= this.OnDisconnected;
        this._client.MessageReceived -= this.OnMessageReceived;

        this._client.Disconnect();
        this._processRunner.Stop();
        Tracer.Trace("Stopped installation manager service");
        return true;
    }

    public Boolean InstallPlugin(String path) => this.InstallOrUninstallPlugin("install", path);

    public Boolean UninstallPlugin(String path) => this.InstallOrUninstallPlugin("uninstall", path);

    /// <summary>
    /// Sends "operation:path" and waits for one reply. Returns true whenever some reply or a
    /// disconnect arrives, even "failed" or "unknown"; false only on timeout.
    /// </summary>
    private Boolean InstallOrUninstallPlugin(String operation, String path)
    {
        // Clears a signal left by an earlier reply or disconnect, so that signal is not taken as
        // this request's reply.
        this._responseWaitHandle.Reset();

        // A failed send is only logged and the method still waits, so without any reply or
        // disconnect it returns false after 30 seconds.
        if (this.SendMessage($"{operation}:{path}") == false)
        {
            Tracer.Error("Failed to send message to Installer");
        }

        if (this._responseWaitHandle.WaitOne(QualifiedProcessStartTimeout) == false)
        {
            Tracer.Error("Waiting for installation response timed out");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Treats a lost connection as a "failed" reply and releases any waiting request.
    /// </summary>
    private void OnDisconnected(Object sender, EventArgs args)
    {
        this._response = "failed";
        this._responseWaitHandle.Set();
    }

    private void OnMessageReceived(Object sender, LogiConnectionRawMessageReceivedEventArgs args)
    {
        this._response = Helpers.TryDecodeUtf8String(args.Message, out var stringMessage) ? stringMessage : "unknown";

        WriteMessageToFile(this._response, "Response");
        this._responseWaitHandle.Set();
    }

    private Boolean SendMessage(String message)
    {
        // The command is logged before encoding, and logged again as "CommandSent" only after
        // SendMessageAsync accepts it.
        WriteMessageToFile(message, "Command");

        Byte[] data = null;
        if (Helpers.TryEncodeUtf8String(message, ref data) == false || this._client.SendMessageAsync(data) == false)
        {
            Trace.TraceError("Failed to encode message to be sent");
            return false;
        }

        WriteMessageToFile(message, "CommandSent");
        return true;
    }

    private void WriteMessageToFile(String message, String type)
    {
        Zalbevan.IoHelpers.WriteTextFile(Path.Combine(Tracer.GetLogFileDirectory(), "ServiceInstaller", "Messages", $"{Tracer.GetDateTime()}-{type}.txt"), message);
    }
}
