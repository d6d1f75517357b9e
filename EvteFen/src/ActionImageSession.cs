/*
 * Keeps one client's action icons in step with a remote renderer over a binary channel. Start
 * connects the channel and hooks plugin image-change events, and Stop undoes this in reverse.
 * Subscribe registers descriptors by name and id. Image changes for subscribed names go onto a
 * background queue whose worker renders and sends either a full image message or a bare id
 * message, depending on the descriptor's IsActive flag. A single lock guards the stopped flag and
 * the three lookup collections, and every public operation except Start and SendActionIcons
 * refuses to act while stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalbevan;
using EvteFen;

internal sealed class ActionImageSession : IDisposable
{
    private readonly PluginManager _pluginManager;
    /// <summary>
    /// Guards _stopped and the three collections below, which event handlers, the queue worker and
    /// callers may touch from different threads.
    /// </summary>
    private readonly Object _updateGate;
    /// <summary>
    /// Begins true and only Start clears it, so every subscription call returns false until a
    /// successful Start.
    /// </summary>
    private Boolean _stopped;
    private readonly Int32 _sessionId;
    private readonly String _clientType;
    private readonly String _binaryServerName;
    private readonly Zalbevan.BitmapImageFormat _bitmapFormat;
    private readonly BinaryChannelClient _binaryClient;
    /// <summary>
    /// Its worker thread runs ProcessBinaryClientQueueItem once for each enqueued descriptor.
    /// </summary>
    private readonly BackgroundQueue<ActionIconDescriptor> _outgoingActionMessageQueue;

    private const Int32 ActiveAction = 1;
    private const Int32 InactiveAction = 2;
    /// <summary>
    /// The image message header holds four 4-byte integers (id, width, height, format), so 16 bytes
    /// come before the bitmap data.
    /// </summary>
    private const Int32 ActiveActionImageHeaderLength = 4 * sizeof(Int32);
    private const Int32 ActionIdLength = sizeof(Int32);
    /// <summary>
    /// Several action ids may share one name, so one image-change event can fan out to many
    /// descriptors.
    /// </summary>
    private readonly DictionaryNoCase<List<Int32>> _actionNameToActionIdMap;
    private readonly Dictionary<Int32, ActionIconDescriptor> _actionIdToActionMap;
    /// <summary>
    /// Holds ids of inactive actions whose bare-id message has already been queued by
    /// OnPluginActionImageChanged. Removing an id here lets the next change for it be sent again.
    /// </summary>
    private readonly List<Int32> _activeActionIdSentMessages;

    public event EventHandler<MultiIconRendererSessionStoppedEventArgs> SessionStopped;

    public Int32 SessionId => this._sessionId;

    public String ClientType => this._clientType;

    public String BinaryServerName => this._binaryServerName;

    public Zalbevan.BitmapImageFormat BitmapFormat => this._bitmapFormat;

    public ActionImageSession(
        PluginManager pluginManager,
        Int32 sessionId,
        String clientType,
        String binaryServerName,
        Zalbevan.BitmapImageFormat bitmapFormat)
    {
        this._pluginManager = pluginManager;
        this._updateGate = new Object();
        this._stopped = true;
        this._sessionId = sessionId;
        this._clientType = clientType;
        this._binaryServerName = binaryServerName;
        this._bitmapFormat = bitmapFormat;

        this._binaryClient = new BinaryChannelClient();
        // The worker name carries the session id, so each session's thread can be told apart.
        this._outgoingActionMessageQueue = new BackgroundQueue<ActionIconDescriptor>(this.ProcessBinaryClientQueueItem, $"MultiIconRendererSession.QueueWorker.{sessionId}");

        this._actionNameToActionIdMap = new DictionaryNoCase<List<Int32>>();
        this._actionIdToActionMap = new Dictionary<Int32, ActionIconDescriptor>();
        this._activeActionIdSentMessages = new List<Int32>();
    }

    /// <summary>
    /// Only releases the queue; it neither calls Stop nor disconnects the channel.
    /// </summary>
    public void Dispose() => this._outgoingActionMessageQueue.Dispose();

    public Boolean Start()
    {
        Tracer.Trace($"Starting MultiIconRendererSession binary client. SessionId={this.SessionId}, ClientType={this.ClientType}, BinaryServerName={this.BinaryServerName}, BitmapFormat={this.BitmapFormat}");

        lock (this._updateGate)
        {
            if (!this._stopped)
            {
                Tracer.Warning($"MultiIconRendererSession is already started. SessionId={this.SessionId}");
                return false;
            }

            // Collections are reset and the session is marked running inside one lock, so a second
            // concurrent Start sees it as started and returns false.
            this._actionNameToActionIdMap.Clear();
            this._actionIdToActionMap.Clear();
            this._activeActionIdSentMessages.Clear();

            this._stopped = false;
        }

        if (!this._binaryClient.Connect(this.BinaryServerName))
        {
            Tracer.Error($"Connection to MultiIconRenderer failed. serverName={this.BinaryServerName}");
            // A failed connect reverts to stopped, so later calls keep refusing and Start can be
            // retried.
            this._binaryClient.Disconnect();
            lock (this._updateGate)
            {
                this._stopped = true;
            }
            return false;
        }

        // The worker starts only after a successful connect, and the handlers are attached last,
        // so no message is produced before the channel exists.
        this._outgoingActionMessageQueue.Start();

        this._pluginManager.PluginActionImageChanged += this.OnPluginActionImageChanged;
        this._binaryClient.Disconnected += this.OnBinaryClientDisconnected;

        return true;
    }

    public Boolean Stop()
    {
        Tracer.Trace($"Stopping MultiIconRendererSession binary client. SessionId={this.SessionId}");

        lock (this._updateGate)
        {
            if (this._stopped)
            {
                Tracer.Warning($"MultiIconRendererSession is already stopped. SessionId={this.SessionId}");
                return false;
            }

            this._stopped = true; // Mark this as stopped so that OnBinaryClientDisconnected or OnPluginActionImageChanged can't interfere cleanup
        }

        this._binaryClient.Disconnected -= this.OnBinaryClientDisconnected; // Unsubscribing from Disconnected event will stop disconnection handling

        // Handlers are detached before the queue stops, so no new work arrives while it drains.
        // Any item still queued is dropped by the worker's stopped check.
        this._pluginManager.PluginActionImageChanged -= this.OnPluginActionImageChanged;
        this._outgoingActionMessageQueue.Stop();

        lock (this._updateGate)
        {
            this._stopped = true;
            this._actionNameToActionIdMap.Clear();
            this._actionIdToActionMap.Clear();
            this._activeActionIdSentMessages.Clear();
        }

        // Listeners are told before the channel closes. The Disconnected handler is already
        // detached, so this Disconnect cannot re-enter Stop.
        this.SessionStopped?.Invoke(this, new MultiIconRendererSessionStoppedEventArgs(this.SessionId, this.ClientType));

        this._binaryClient.Disconnect();

        return true;
    }

    private void OnBinaryClientDisconnected(Object sender, BinaryChannelClientDisconnectedEventArgs e)
    {
        Tracer.Trace($"MultiIconRendererSession binary client disconnection detected. SessionId={this.SessionId}");
        // If Stop has already run, this call only logs a warning and returns false.
        this.Stop();
    }

    private void OnPluginActionImageChanged(Object sender, PluginActionImageChangedEventArgs e)
    {
        ActionIconDescriptor action = null;

        lock (this._updateGate)
        {
            if (this._stopped)
            {
                return;
            }

            if (!this._actionNameToActionIdMap.TryGetValue(e.ActionName, out var actionIds))
            {
                return;
            }

            foreach (var actionId in actionIds)
            {
                if (!this._actionIdToActionMap.TryGetValue(actionId, out action))
                {
                    continue;
                }

                // An inactive action sends only its first bare-id message. Later changes are
                // skipped until Subscribe, Unsubscribe or SetActive removes its id from the sent
                // list.
                if (!action.IsActive)
                {
                    if (this._activeActionIdSentMessages.Contains(action.ActionId))
                    {
                        continue;
                    }

                    this._activeActionIdSentMessages.Add(action.ActionId);
                }

                // Copy data to current scope because calling CreateImageMessage is so slow
                action = new ActionIconDescriptor(action);

                // Only enqueues a copy while holding the lock. Rendering and sending happen later
                // on the worker.
                this.SendActionImageChanged(action);
            }
        }
    }

    /// <summary>
    /// Marks each given descriptor active and queues it without registering it or checking the
    /// stopped flag. The worker still drops it if the session is stopped. Always returns true.
    /// </summary>
    public Boolean SendActionIcons(ActionIconDescriptor[] actions)
    {
        foreach (var action in actions)
        {
            action.IsActive = true;
            this.SendActionImageChanged(action);
        }
        return true;
    }

    private void SendActionImageChanged(ActionIconDescriptor action) => this._outgoingActionMessageQueue.Enqueue(action);

    /// <summary>
    /// Runs on the queue's worker thread. The stopped check uses the lock, but rendering and
    /// sending happen outside it, so a slow render never blocks subscription calls.
    /// </summary>
    private void ProcessBinaryClientQueueItem(ActionIconDescriptor action)
    {
        void SendActiveActionImageChanged(ActionIconDescriptor action)
        {
            // A null bitmap logs a warning and sends nothing for this item.
            var bitmap = ActionImageRenderer.CreateActionImage(this._pluginManager, action, BitmapRotation.Unknown, ActionImageBuilderFlags.None, this.BitmapFormat);
            if (bitmap is null)
            {
                Tracer.Warning($"Failed to create action image. ActionId={action.ActionId}, ActionName={action.ActionName}");
                return;
            }

            // Create message with action image

            var bitmapData = bitmap.ToArray();
            // The buffer is sized exactly: a 1000-byte bitmap gives 16 + 1000 = 1016 bytes.
            var data = new Byte[ActiveActionImageHeaderLength + bitmapData.Length];
            using var memoryStream = new MemoryStream(data);
            using (var writer = new BinaryWriter(memoryStream))
            {
                // BinaryWriter writes each integer little-endian, in this fixed order, followed by
                // the raw bitmap bytes.
                writer.Write(action.ActionId);
                writer.Write(action.Width);
                writer.Write(action.Height);
                writer.Write((Int32)this.BitmapFormat);
                writer.Write(bitmapData);
            }

            // Send message to MultiIconRenderer

            if (!this._binaryClient.SendMessage((Int32)BinaryMessageOp.ActiveActionImageChanged, data))
            {
                Tracer.Warning($"BinaryMessageOp.ActiveActionImageChanged send failed. SessionId={this.SessionId}, ActionId={action.ActionId}");
            }
        }

        void SendInactiveActionImageChanged(Int32 actionId)
        {
            var data = new Byte[ActionIdLength];
            // The id is copied in the machine's byte order from BitConverter, filling the whole
            // 4-byte payload.
            BitConverter.GetBytes(actionId).CopyTo(data, 0);
            if (!this._binaryClient.SendMessage((Int32)BinaryMessageOp.InactiveActionImageChanged, data))
            {
                Tracer.Warning($"BinaryMessageOp.InactiveActionImageChanged send failed. SessionId={this.SessionId}, ActionId={actionId}");
            }
        }

        lock (this._updateGate)
        {
            // Items queued before Stop are discarded here instead of being sent on a closing
            // channel.
            if (this._stopped)
            {
                return;
            }
        }

        if (action.IsActive)
        {
            SendActiveActionImageChanged(action);
        }
        else
        {
            SendInactiveActionImageChanged(action.ActionId);
        }
    }

    /// <summary>
    /// Registers each descriptor under both its name and its id, then queues it at once so the
    /// client gets its current image (or id-only message) without waiting for a change event.
    /// </summary>
    public Boolean Subscribe(ActionIconDescriptor[] actions)
    {
        lock (this._updateGate)
        {
            if (this._stopped)
            {
                return false;
            }

            foreach (var action in actions)
            {
                if (this._actionNameToActionIdMap.TryGetValue(action.ActionName, out var actionIds))
                {
                    actionIds.Add(action.ActionId);
                }
                else
                {
                    this._actionNameToActionIdMap[action.ActionName] = new List<Int32>() { action.ActionId };
                }
                // A repeated id replaces the stored descriptor, so later events use the newest
                // one.
                this._actionIdToActionMap[action.ActionId] = action;

                // Clearing the sent flag lets a change event send a bare-id message again for an
                // inactive action that is subscribed anew.
                this._activeActionIdSentMessages.Remove(action.ActionId);
                this.SendActionImageChanged(action);
            }

            Tracer.Trace($"Actions subscribed. SessionId={this.SessionId}, newActions={actions.Length}, currentActions={this._actionNameToActionIdMap.Count}");
        }

        return true;
    }

    /// <summary>
    /// Ids that were never subscribed are skipped. No message is sent for removed actions.
    /// </summary>
    public Boolean Unsubscribe(Int32[] actionIds)
    {
        lock (this._updateGate)
        {
            if (this._stopped)
            {
                return false;
            }

            foreach (var actionId in actionIds)
            {
                if (!this._actionIdToActionMap.TryGetValue(actionId, out var action))
                {
                    continue;
                }

                if (this._actionNameToActionIdMap.TryGetValue(action.ActionName, out var ids))
                {
                    ids.Remove(action.ActionId);
                    if (ids.Count is 0) // Not in use anymore?
                    {
                        // Removing the empty list keeps name lookups in OnPluginActionImageChanged
                        // from returning an empty fan-out.
                        this._actionNameToActionIdMap.Remove(action.ActionName);
                    }
                }

                this._actionIdToActionMap.Remove(actionId);
                this._activeActionIdSentMessages.Remove(action.ActionId);
            }

            Tracer.Trace($"Actions unsubscribed. SessionId={this.SessionId}, unsubscribeActions={actionIds.Length}, currentActions={this._actionNameToActionIdMap.Count}");
        }

        return true;
    }

    /// <summary>
    /// Drops every registration without sending any message. The session stays running and can
    /// subscribe again.
    /// </summary>
    public Boolean UnsubscribeAll()
    {
        lock (this._updateGate)
        {
            if (this._stopped)
            {
                return false;
            }

            this._actionNameToActionIdMap.Clear();
            this._actionIdToActionMap.Clear();
            this._activeActionIdSentMessages.Clear();

            Tracer.Trace($"All actions unsubscribed. SessionId={this.SessionId}");
        }

        return true;
    }

    public Boolean Activate(Int32[] actionIds) => this.SetActive(actionIds, true);

    public Boolean Deactivate(Int32[] actionIds) => this.SetActive(actionIds, false);

    /// <summary>
    /// Only flips IsActive on stored descriptors and queues nothing. The new state takes effect
    /// with the next image-change event for that name. The sent flag is cleared even for ids that
    /// are not subscribed.
    /// </summary>
    private Boolean SetActive(Int32[] actionIds, Boolean isActive)
    {
        lock (this._updateGate)
        {
            if (this._stopped)
            {
                return false;
            }

            foreach (var actionId in actionIds)
            {
                this._activeActionIdSentMessages.Remove(actionId);

                if (!this._actionIdToActionMap.TryGetValue(actionId, out var action))
                {
                    continue;
                }

                action.IsActive = isActive;
            }
        }

        // The logged count is the number of ids requested, not the number actually found.
        Tracer.Trace($"Actions set as active={isActive}. SessionId={this.SessionId}, changedActions={actionIds.Length}");

        return true;
    }
}
