/*
 * Streams action icons from the plugin manager to a binary channel server for one client session.
 * Start clears the lookup tables, connects, starts a background queue and hooks the image-change
 * and disconnect events. Subscribe records actions by name and by id and enqueues their current
 * icons, and later image changes for a subscribed name enqueue requests for every id under it. The
 * queue worker renders each request and sends it as an image message or a cleared message. One
 * lock guards the stopped flag and the tables, while rendering and sending run on the queue
 * outside that lock.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using Zalbevan;
using EvteFen;

#region Helper Class MultiIconRendererSession

/// <summary>
/// The session owns its binary client and its icon queue, but Dispose releases only the queue, so
/// callers should Stop first to detach events and disconnect.
/// </summary>
internal sealed class MultiIconRendererSession : IDisposable
{
    private readonly PluginManager _pluginManager;
    /// <summary>
    /// Guards _sessionStopped and the three lookup collections, which are read and written from
    /// caller threads, event handlers and the queue worker.
    /// </summary>
    private readonly Object _threadSynchronization = new Object();
    /// <summary>
    /// Starts as true, so Subscribe, Unsubscribe, SetActive and queued items are refused or dropped
    /// until Start succeeds.
    /// </summary>
    private Boolean _sessionStopped = true;

    public Int32 SessionId { get; }
    public String ClientType { get; }
    public String BinaryServerName { get; }
    public BitmapImageFormat BitmapFormat { get; }

    private readonly BinaryChannelClient _binaryClient = new BinaryChannelClient();

    public event EventHandler<MultiIconRendererSessionStoppedEventArgs>? SessionStopped;

    public MultiIconRendererSession(PluginManager manager, Int32 sessionId, String clientType, String serverName, BitmapImageFormat bitmapImageFormat)
    {
        this._pluginManager = manager;
        this.SessionId = sessionId;
        this.ClientType = clientType;
        this.BinaryServerName = serverName;
        this.BitmapFormat = bitmapImageFormat;

        // Items enqueued here are handed one at a time to ProcessBinaryClientQueueItem, and the
        // session id is part of the queue's name.
        this._actionIconsQueue = new BackgroundQueue<ActionIconRequest>(this.ProcessBinaryClientQueueItem, $"Session " + sessionId + " MultiIconRenderer Actions Queue");
    }

    public void Dispose()
    {
        this._actionIconsQueue.Dispose();
    }

    public Boolean Start()
    {
        Tracer.Trace($"Cloud/Session {this.SessionId} ClientType: {this.ClientType} BinProtocolServerName: {this.BinaryServerName} BitmapFormat: {this.BitmapFormat}");
        lock (_threadSynchronization)
        {
            if (!this._sessionStopped)
            {
                Tracer.Warning($"Session already started: {this.SessionId}");
                return false;
            }
            // The tables are cleared before the flag turns false, so no subscriptions from an
            // earlier run survive a restart.
            _pluginActionsByName.Clear();
            _pluginActionsById.Clear();
            _actionsNeedRefresh.Clear();
            this._sessionStopped = false;
        }

        // If connecting fails, the stopped flag is set back, so a later Start can try again.
        if (!this._binaryClient.Connect(this.BinaryServerName))
        {
            Tracer.Error("Failed to connect to Binary Client " + this.BinaryServerName);
            this._binaryClient.Disconnect();
            lock (_threadSynchronization)
            {
                this._sessionStopped = true;
            }
            return false;
        }

        // The queue starts only after a successful connect, so nothing is rendered while there is
        // no connection.
        this._actionIconsQueue.Start();

        this._pluginManager.PluginActionImageChanged += OnPluginActionImageChanged;
        this._binaryClient.Disconnected += OnBinaryClientDisconnected;

        return true;
    }

    public Boolean Stop()
    {
        Tracer.Trace($"Stopping session {this.SessionId}");

        lock (_threadSynchronization)
        {
            // Calling Stop twice returns false the second time with only a warning, so a
            // disconnect event after a manual Stop does nothing.
            if (this._sessionStopped)
            {
                Tracer.Warning($"Session already stopped: {this.SessionId}");
                return false;
            }

            // The flag is set first, under the lock, so concurrent Subscribe calls and queued
            // items are refused from this point on.
            this._sessionStopped = true;
        }

        // The Disconnected handler is detached before Disconnect is called below, so this Stop
        // does not re-enter itself through OnBinaryClientDisconnected.
        this._binaryClient.Disconnected -= OnBinaryClientDisconnected;
        this._pluginManager.PluginActionImageChanged -= OnPluginActionImageChanged;

        this._actionIconsQueue.Stop();

        lock (_threadSynchronization)
        {
            this._sessionStopped = true;
            _pluginActionsByName.Clear();
            _pluginActionsById.Clear();
            _actionsNeedRefresh.Clear();
        }

        // Listeners are notified after the tables are cleared but before the connection is closed.
        this.SessionStopped?.Invoke(this, new MultiIconRendererSessionStoppedEventArgs(this.SessionId, this.ClientType));

        this._binaryClient.Disconnect();

        return true;
    }

    private void OnBinaryClientDisconnected(Object? sender, BinaryChannelClientDisconnectedEventArgs e)
    {
        Tracer.Trace($"Disconnect Event for session {this.SessionId}");
        // A server-side disconnect runs the full Stop sequence, including raising SessionStopped.
        this.Stop();
    }

    private void OnPluginActionImageChanged(Object? sender, PluginActionImageChangedEventArgs e)
    {
        lock (this._threadSynchronization)
        {
            if (this._sessionStopped)
            {
                return; // no point doing anything
            }

            // Only names that were subscribed through Subscribe produce work, and any other
            // action's image change is ignored.
            if (!_pluginActionsByName.TryGetValue(e.ActionName, out var actionIds))
            {
                return; // action not used, nothing to build 
            }

            foreach (var actionId in actionIds)
            {
                if (!_pluginActionsById.TryGetValue(actionId, out var action))
                {
                    continue; // mismatch btw byName list and byId list. Shouldn't happen
                }

                // An inactive action is listed once in _actionsNeedRefresh, and its request is
                // still enqueued and sent as a cleared message because IsActive is false.
                if (!action.IsActive) // When image changed for a non-active action, we must ensure to toggle it to active at least once to refresh the image
                {
                    // make sure to toggle action active at least once, but skip if action already converted this way
                    if (!_actionsNeedRefresh.Contains(action.ActionId))
                    {
                        _actionsNeedRefresh.Add(action.ActionId);
                    }
                }

                var actionClone = new ActionIconRequest(action);
                this.SendActionImageChanged(actionClone);
            }
        }
    }

    /// <summary>
    /// Forces IsActive to true on the caller's request objects before enqueuing them. It does not
    /// check the stopped flag, so while stopped the items are dropped by the worker, and it always
    /// returns true.
    /// </summary>
    public Boolean SendActionIcons(ActionIconRequest[] actionIcons)
    {
        for (var i = 0; i < actionIcons.Length; ++i)
        {
            var actionIcon = actionIcons[i];
            if (!actionIcon.IsActive) // use active image in case of momentary buttons
            {
                actionIcon.IsActive = true;
            }

            this.SendActionImageChanged(actionIcon);
        }

        return true;
    }

    private void SendActionImageChanged(ActionIconRequest item)
    {
        // Only enqueues the item, and rendering and sending happen later on the queue's worker.
        this._actionIconsQueue.Enqueue(item);
    }

    private readonly BackgroundQueue<ActionIconRequest> _actionIconsQueue;

    private const Int32 ActionIconChangedMessageId = 1;
    private const Int32 ActionIconClearedMessageId = 2;
    /// <summary>
    /// The header holds four 4-byte fields in this order: action id, width, height and bitmap
    /// format.
    /// </summary>
    private const Int32 ActionIconHeaderSize = 16;
    /// <summary>
    /// A cleared message carries only the 4-byte action id.
    /// </summary>
    private const Int32 ActionIdSize = 4;

    private void ProcessBinaryClientQueueItem(ActionIconRequest item)
    {
        lock (this._threadSynchronization)
        {
            // The lock is held only for this check, so slow rendering or sending never blocks
            // subscription calls.
            if (this._sessionStopped)
            {
                return; // no point doing anything
            }
        }

        // An active request sends the rendered image with message id 1, and an inactive one sends
        // only the id with message id 2.
        if (item.IsActive)
        {
            SendActiveActionImageChanged(item);
            return;
        }

        SendInactiveActionImageChanged(item.ActionId);
        return;

        void SendActiveActionImageChanged(ActionIconRequest item)
        {
            var image = ActionImages.CreateActionImage(this._pluginManager, item, BitmapRotation.None, ActionImageBuilderFlags.None, this.BitmapFormat);
            if (image == null)
            {
                // No message is sent for a null image, not even a cleared one, so the client keeps
                // whatever it last received.
                Tracer.Warning($"Image builder returned null for action {item.ActionId} ({item.ActionName})");
                return;
            }

            var imageData = image.ToArray();
            // The buffer is sized exactly, so a 1000-byte image gives a 1016-byte message, and the
            // non-expandable MemoryStream would throw if more were written.
            var sendData = new Byte[ActionIconHeaderSize + imageData.Length];
            using var stream = new MemoryStream(sendData);
            using (var writer = new BinaryWriter(stream))
            {
                // BinaryWriter writes Int32 values little-endian.
                writer.Write(item.ActionId);
                writer.Write(item.Width);
                writer.Write(item.Height);
                writer.Write((Int32)this.BitmapFormat);
                writer.Write(imageData);
            }

            // A failed send is only logged, and the item is not retried.
            if (!this._binaryClient.SendMessage(ActionIconChangedMessageId, sendData))
            {
                Tracer.Warning($"Session {this.SessionId} Failed to send active icon for action {item.ActionId}");
            }
        }

        void SendInactiveActionImageChanged(Int32 actionId)
        {
            var sendData = new Byte[ActionIdSize];
            // BitConverter uses the machine's byte order, which matches the little-endian header
            // above only on little-endian hosts.
            BitConverter.GetBytes(actionId).CopyTo(sendData, 0);
            if (!this._binaryClient.SendMessage(ActionIconClearedMessageId, sendData))
            {
                Tracer.Warning($"Session {this.SessionId} Failed to send cleared action {actionId}");
            }
        }
    }

    //
    // Subscription Management
    //

    private readonly DictionaryNoCase<List<Int32>> _pluginActionsByName = new();
    /// <summary>
    /// Maps each action id to its stored request, which SetActive mutates and image-change
    /// notifications read.
    /// </summary>
    private readonly Dictionary<Int32, ActionIconRequest> _pluginActionsById = new();
    /// <summary>
    /// Holds ids of inactive actions whose image changed. An id is removed on re-subscribe,
    /// unsubscribe, or an explicit activate or deactivate.
    /// </summary>
    private readonly List<Int32> _actionsNeedRefresh = new();

    /// <summary>
    /// Returns false without recording anything when stopped. Subscribing an id that is already
    /// present appends it again to its name's list and replaces its by-id entry.
    /// </summary>
    public Boolean Subscribe(ActionIconRequest[] actions)
    {
        lock (this._threadSynchronization)
        {
            if (this._sessionStopped)
            {
                return false;
            }

            foreach (var action in actions)
            {
                // Add to quick lookup dictionaries, used for pluginActionChanged notifications

                if (this._pluginActionsByName.TryGetValue(action.ActionName, out var actionIds))
                {
                    actionIds.Add(action.ActionId);
                }
                else
                {
                    this._pluginActionsByName[action.ActionName] = new List<Int32> { action.ActionId };
                }

                this._pluginActionsById[action.ActionId] = action;

                // remove from list of actions to refresh by toggling active

                this._actionsNeedRefresh.Remove(action.ActionId);

                // Send current icon to multifunction if we have it - otherwise we'll wait for the icon to be created

                this.SendActionImageChanged(action);
            }

            Tracer.Trace($"Session {this.SessionId}, subscribed {actions.Length} actions, unique action names: {this._pluginActionsByName.Count}");
        }

        return true;
    }

    public Boolean Unsubscribe(Int32[] actionIds)
    {
        lock (this._threadSynchronization)
        {
            if (this._sessionStopped)
            {
                return false;
            }

            foreach (var actionId in actionIds)
            {
                // Ids that were never subscribed are skipped silently.
                if (!this._pluginActionsById.TryGetValue(actionId, out var action))
                {
                    continue;
                }

                if (this._pluginActionsByName.TryGetValue(action.ActionName, out var actionIdList))
                {
                    // List.Remove drops one occurrence, and the name entry is deleted once its
                    // list is empty. For example, ids 3 and 7 under one name leave 7 after
                    // unsubscribing 3, and no entry after also unsubscribing 7.
                    actionIdList.Remove(action.ActionId);
                    if (actionIdList.Count == 0)
                    {
                        this._pluginActionsByName.Remove(action.ActionName);
                    }
                }

                this._pluginActionsById.Remove(actionId);
                this._actionsNeedRefresh.Remove(action.ActionId);
            }

            Tracer.Trace($"Session {this.SessionId}, unsubscribed {actionIds.Length} actions; unique action names remaining: {this._pluginActionsByName.Count}");
        }

        return true;
    }

    public Boolean UnsubscribeAll()
    {
        lock (this._threadSynchronization)
        {
            if (this._sessionStopped)
            {
                return false;
            }

            // Items already in the queue are not removed and are still sent if the session is
            // running.
            this._pluginActionsByName.Clear();
            this._pluginActionsById.Clear();
            this._actionsNeedRefresh.Clear();

            Tracer.Trace($"Session {this.SessionId} unsubscribed all actions.");
        }

        return true;
    }

    public Boolean Activate(Int32[] actionIds) => this.SetActive(actionIds, isActive: true);

    public Boolean Deactivate(Int32[] actionIds) => this.SetActive(actionIds, isActive: false);

    /// <summary>
    /// Changes only the stored IsActive values and sends nothing. It returns true even if no id
    /// matched, and it logs outside the lock.
    /// </summary>
    private Boolean SetActive(Int32[] actionIds, Boolean isActive)
    {
        lock (this._threadSynchronization)
        {
            if (this._sessionStopped)
            {
                return false;
            }

            foreach (var actionId in actionIds)
            {
                // Remove action id from "toggle active to refresh" list, since we're toggling active explicitly now
                this._actionsNeedRefresh.Remove(actionId);

                if (!this._pluginActionsById.TryGetValue(actionId, out var action))
                {
                    continue; // nothing to toggle
                }

                action.IsActive = isActive;
            }
        }

        Tracer.Trace($"Set active {isActive} for session {this.SessionId}, {actionIds.Length} actions.");

        return true;
    }
}

#endregion
