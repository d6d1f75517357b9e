using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using Garlanix.LocalConnection;
using Zalbevan;
using EvteFen;

/// <summary>
/// Starts the elevated EvteFen helper, connects to its pipe and sends install or uninstall
/// requests. Each request blocks the caller until a reply or a disconnect arrives, or the timeout
/// passes.
/// </summary>
internal class EvteFenClient
  {
    private readonly ChildProcessRunner _runner;
    private readonly GarlanixConnectionRawClient _client;
    private readonly EventWaitHandle _serviceStartCompletedEvent;
    private readonly EventWaitHandle _pluginInstallationHandledEvent;
    private string _messageReceived;
    private bool _startCancelledByUser;

    /// <summary>
    /// Initializes the background process runner and pipe client.
    /// </summary>
    public EvteFenClient()
    {
      this._runner = new ChildProcessRunner();
      this._client = new GarlanixConnectionRawClient();
      // Both events are manual-reset, so they stay signaled until reset. Each start or request
      // resets its event before waiting.
      this._serviceStartCompletedEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
      this._pluginInstallationHandledEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
    }

    /// <summary>
    /// Starts the background process, then connect to pipe server and sets up the message received handler.
    /// </summary>
    /// <param name="errorMessage">The error message in case of errors.</param>
    /// <returns><see langword="true" /> if started successfully; <see langword="false" /> is otherwise.</returns>
    public bool Start([NotNullWhen(false)] out string errorMessage)
    {
      errorMessage = null;

      // A running helper counts as started, and no new connection attempt is made.
      if (this._runner.IsRunning)
      {
        return true;
      }

      var serviceFilePath = Path.Combine(Helpers.GetZalbevanBinaryDirectory(), Helpers.IsWindows() 
          ? "EvteFen.exe" 
          : "EvteFen");

      if (!IoHelpers.FileExists(serviceFilePath))
      {
        Tracer.Error("EvteFen executable does not exist");
        errorMessage = "EvteFen executable does not exist";
        return false;
      }

      // reset the flag before starting the process
      this._startCancelledByUser = false;
      // Subscribed before the runner starts so the completion callback cannot be missed. It is
      // removed right after the wait, on both outcomes.
      this._runner.ProcessStartCompleted += this.OnProcessStartCompleted;
      this._runner.AdminRightsRequired = true;
      // reset wait handle just in case before calling start, others we can get an error
      this._serviceStartCompletedEvent.Reset();

      // Debug builds show the helper's window, and other builds hide it.
      this._runner.Start(serviceFilePath, null, Helpers.IsDebugBuild() ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden, null, ChildProcessRunnerFlags.None);
      this._runner.KeepRunning = false;

      // Set by OnProcessStartCompleted, which also fires when the user declines elevation.
      // Returning true therefore does not mean the helper is running.
      var startCompleted = this._serviceStartCompletedEvent.WaitOne(TimeoutConstants.ServiceStartTimeout);
      this._runner.ProcessStartCompleted -= this.OnProcessStartCompleted;

      if (startCompleted)
      {
        // Cancellation is checked first because a declined start still signals the event.
        if (this._startCancelledByUser)
        {
          errorMessage = "Changing application state from inactive to active requires permissions modification on your device to allow QML Live Update listen to the local ports";
        }
        else if (!this._runner.IsRunning)
        {
          errorMessage = "Background service failed to start within expected time";
        }
        else if (!this.ConnectToServer())
        {
          errorMessage = "Background service failed to start listening within expected time";
        }
      } 
      else
      {
        errorMessage = "Background service failed to respond within expected time";
      }

      // something went horribly wrong
      if (errorMessage != null)
      {
        // Every failure above leaves errorMessage set. The helper is stopped so a half-started
        // process is not left behind.
        Tracer.Error("Background service error: " + errorMessage);
        this._runner.Stop();
        return false;
      }

      // Pipe handlers are attached only after a successful connect. Stop detaches them.
      this._client.ClientDisconnected += this.OnDisconnected;
      this._client.MessageReceived += this.OnMessageReceived;
      Tracer.Trace("EvteFen started successfully");
      return true;
    }

    /// <summary>
    /// Event handler called when child process completes startup
    /// </summary>
    /// <param name="sender">The sender</param>
    /// <param name="args">The arguments</param>
    private void OnProcessStartCompleted(object sender, ChildProcessRunnerStartCompletedEventArgs args)
    {
      // The flag is written before Set, so Start reads the value for this attempt once WaitOne
      // returns.
      this._startCancelledByUser = args.CancelledByUser;
      this._serviceStartCompletedEvent.Set();
    }

    /// <summary>
    /// Stops the background process and disconnects from pipe server.
    /// </summary>
    /// <returns><see langword="true" /> if stopped successfully; <see langword="false" /> is otherwise.</returns>
    public bool Stop()
    {
      // Removing a handler that was never added is a no-op for C# events, so Stop may run even
      // after a failed Start. It always returns true.
      this._client.ClientDisconnected -= this.OnDisconnected;
      // we need to unsubscribe the event handler, otherwise we will get the exception from the client class about connecting to the closed pipe
      this._client.MessageReceived -= this.OnMessageReceived;
      this._client.Disconnect();
      this._runner.Stop();

      Tracer.Trace("Background service stopped");
      return true;
    }

    /// <summary>
    /// Sends the message to the server to start plugin installation server and synchronously waits for the response.
    /// </summary>
    /// <param name="packagePath">The path to the plugin package.</param>
    /// <returns><see langword="true" /> if successfully installed; <see langword="false" /> is otherwise.</returns>
    public bool InstallPlugin(string packagePath)
    {
      return this.InstallOrUninstallPlugin("installPlugin", packagePath);
    }

    /// <summary>
    /// Sends the message to the server to start plugin uninstallation and synchronously waits for the response.
    /// </summary>
    /// <param name="pluginId">The plugin identifier.</param>
    /// <returns><see langword="true" /> if successfully uninstalled; <see langword="false" /> is otherwise.</returns>
    public bool UninstallPlugin(string pluginId)
    {
      return this.InstallOrUninstallPlugin("uninstallPlugin", pluginId);
    }

    private bool InstallOrUninstallPlugin(string method, string parameter)
    {
      // Clears a signal left by an earlier reply or disconnect, so only a response to this request
      // ends the wait.
      this._pluginInstallationHandledEvent.Reset();

      // The wire format is "method:parameter", e.g. "uninstallPlugin:" followed by the plugin id.
      // A failed send is only logged, and the wait below still runs.
      if (!this.SendMessage($"{method}:{parameter}"))
      {
        Tracer.Error("Failed to send message to service");
      }

      // wait for a response from server
      if (!this._pluginInstallationHandledEvent.WaitOne(TimeoutConstants.ServiceStartTimeout))
      {
        Tracer.Error("Failed to install the plugin within expected time");
        return false;
      }

      // A disconnect or an undecodable reply also ends the wait, but is not a success.
      if (this._messageReceived == "Disconnected; response took too long" || this._messageReceived == "Unknown error")
      {
        Tracer.Error("Plugin request failed: " + this._messageReceived);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Event handler when the client disconnected from the pipe server
    /// </summary>
    /// <param name="sender">The sender</param>
    /// <param name="e">The event</param>
    private void OnDisconnected(object sender, GarlanixConnectionClientDisconnectedEventArgs e)
    {
      // set the message received flag, so we can know what was the reason of this event
      this._messageReceived = "Disconnected; response took too long";
      // Releases a waiting InstallOrUninstallPlugin at once instead of letting it run to the
      // timeout.
      this._pluginInstallationHandledEvent.Set();
    }

    /// <summary>
    /// Event handler called when the client receive the message
    /// </summary>
    /// <param name="sender">The sender</param>
    /// <param name="e">The event args</param>
    private void OnMessageReceived(object sender, GarlanixConnectionRawMessageReceivedEventArgs e)
    {
      // Bytes that are not valid UTF-8 are recorded as "Unknown error" and still end the wait.
      if (Helpers.TryDecodeUtf8String(e.Message, out string value))
      {
        this._messageReceived = value;
      }
      else
      {
        this._messageReceived = "Unknown error";
      }

      this.WriteMessageToFile(this._messageReceived, "Received");
      this._pluginInstallationHandledEvent.Set();
    }

    /// <summary>
    /// Tries connect to pipes server until exceeds connect watch duration
    /// </summary>
    /// <returns><see langword="true" /> if connected successfully; <see langword="false" /> is otherwise.</returns>
    private bool ConnectToServer()
    {
      Tracer.Error("Connecting pipe client to server");

      // 19 attempts with a 70 ms sleep before each, which is about 1330 ms of sleeping plus the
      // connect calls themselves.
      for (var i = 0; i < 19; i++)
      {
        Helpers.Sleep(70);
        // This pipe name must match the one the helper listens on.
        if (this._client.Connect("PluginLibrary"))
        {
          return true;
        }
      }

      Tracer.Error("Connected failed after all iterations");
      return false;
    }

    /// <summary>
    /// Sends one message over pipes to responsible service process.
    /// </summary>
    /// <param name="message">The message text.</param>
    /// <returns><see langword="true" /> if message was sent successfully over the pipe client; <see langword="false" /> is otherwise.</returns>
    private bool SendMessage(string message)
    {
      byte[] messageBytes = null;
      this.WriteMessageToFile(message, "Prepare to send");
      if (!Helpers.TryEncodeUtf8String(message, ref messageBytes))
      {
        Trace.TraceError("Invalid message: Failed to encode to UTF8");
        return false;
      }

      if (!this._client.SendMessageAsync(messageBytes))
      {
        Trace.TraceError("Invalid message: Failed to encode to UTF8");
        return false;
      }

      this.WriteMessageToFile(message, "Sent");
      return true;
    }

    private void WriteMessageToFile(string message, string folder)
    {
      // The folder argument becomes part of the file name, not a directory. For example,
      // "<time>_Received_sent.txt" is written under CloudPlugins/content in the log directory.
      IoHelpers.WriteTextFile(System.IO.Path.Combine(Tracer.GetLogFileDirectory(), "CloudPlugins", "content", Tracer.GetDateTime() + "_" + folder + "_" + "sent.txt"), message);
    }
  }
