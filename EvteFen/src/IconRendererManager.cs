/*
 * Keeps a map of numbered rendering sessions and forwards each per-session call (subscribe,
 * activate, send icons, stop) to the matching session, returning false with a warning when the id
 * is unknown. StartSession creates and starts a session before registering it. A session leaves
 * the map through its SessionStopped event, which also disposes it, or when Stop clears the whole
 * map. RenderActionIcon needs no session and renders a single request straight to bytes.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;

using Zalbevan;
using EvteFen;

// Plugin Action Id
using PId = System.Int32;

internal class IconRendererManager : EvteFenManagerBase
{
    /// <summary>
    /// ConcurrentDictionary lets adds, lookups and the removals in OnSessionStopped run from
    /// different threads.
    /// </summary>
    private readonly ConcurrentDictionary<Int32, MultiIconRendererSession> _multiRenderers = new ConcurrentDictionary<Int32, MultiIconRendererSession>();
    private readonly ActionIconMessageHandler _handler;
    /// <summary>
    /// Only advanced through Interlocked.Increment, so starting from zero the first session gets id
    /// 1 and the second gets id 2, and ids taken by failed starts are not reused.
    /// </summary>
    private Int32 _sessionCounter;

    internal ActionIconMessageHandler MessageHandler => this._handler;

    public IconRendererManager(Zalbevan.EvteFen evteFen) : base(evteFen)
    {
        this._handler = new ActionIconMessageHandler(evteFen, this);
    }

    public Boolean Start()
    {
        Tracer.Trace("Started");

        return true;
    }

    public Boolean Stop()
    {
        Tracer.Trace($"Stopping the icon renderers, count={this._multiRenderers.Count}");

        // Every session is asked to stop, then the map is emptied so no id resolves afterwards.
        foreach (var renderer in this._multiRenderers.Values)
        {
            renderer.Stop();
        }

        this._multiRenderers.Clear();
        return true;
    }

    public Boolean SendActionIcons(Int32 sessionId, ActionIconRequest[] actionIconsMessages)
    {
        if (!this.TryGetSession(sessionId, out var renderer))
        {
            return false;
        }

        return renderer.SendActionIcons(actionIconsMessages);
    }

    public Byte[] RenderActionIcon(ActionIconRequest actionIconSource, BitmapImageFormat format)
    {
        // Renders with no rotation and no builder flags; a null image is logged and returned as
        // null rather than an empty array.
        var actionImage = ActionImages.CreateActionImage(EvteFen.PluginManager, actionIconSource, BitmapRotation.None, ActionImageBuilderFlags.None, format);
        if (actionImage == null)
        {
            Tracer.Warning($"Failed to build action image for ActionId={actionIconSource.ActionId}, ActionName={actionIconSource.ActionName}");
            return null;
        }

        return actionImage.ToArray(format);
    }

    public Boolean HasSession(Int32 sessionId)
    {
        return this._multiRenderers.ContainsKey(sessionId);
    }

    public Boolean StartSession(String clientType, String deviceType, BitmapImageFormat clientImageFormat, out Int32 sessionId)
    {
        MultiIconRendererSession renderer;

        sessionId = Interlocked.Increment(ref this._sessionCounter);

        renderer = new MultiIconRendererSession(EvteFen.PluginManager, sessionId, clientType, deviceType, clientImageFormat);
        if (!renderer.Start())
        {
            Tracer.Warning($"Failed to start new MultiRenderer session, SessionId={sessionId}, ClientType={clientType}");
            // A session that fails to start is disposed and never added, so its id never resolves.
            renderer.Dispose();
            return false;
        }

        Tracer.Trace($"Starting new MultiRenderer session, SessionId={sessionId}, ClientType={clientType}");

        // Attached so the session's own stop removes and disposes it through OnSessionStopped.
        renderer.SessionStopped += this.OnSessionStopped;
        this._multiRenderers.TryAdd(sessionId, renderer);

        return true;
    }

    public Boolean StopSession(Int32 sessionId)
    {
        if (!this.TryGetSession(sessionId, out var renderer))
        {
            return false;
        }

        // Only asks the session to stop and returns its result; removal from the map and disposal
        // happen in OnSessionStopped.
        return renderer.Stop();
    }

    private void OnSessionStopped(Object sender, MultiIconRendererSessionStoppedEventArgs e)
    {
        // The session is found by the id in the event args, not by the sender. The handler is
        // detached before Dispose. A missing id, such as one Stop already cleared, only logs a
        // warning.
        if (this._multiRenderers.TryRemove(e.SessionId, out var renderer))
        {
            renderer.SessionStopped -= this.OnSessionStopped;
            renderer.Dispose();
            Tracer.Trace($"Session Stopped, SessionId={e.SessionId}, ClientType={e.ClientType}");
        }
        else
        {
            Tracer.Warning($"Session Stopped, But session not found, SessionId={e.SessionId}");
        }
    }

    private Boolean TryGetSession(Int32 sessionId, out MultiIconRendererSession renderer)
    {
        // Shared lookup for every per-session method: an unknown id logs a warning and makes the
        // caller return false without touching any session.
        if (!this._multiRenderers.TryGetValue(sessionId, out renderer))
        {
            Tracer.Warning($"Session not found, SessionId={sessionId}");
            return false;
        }

        return true;
    }

    public Boolean Subscribe(Int32 sessionId, ActionIconRequest[] actionIconSources)
    {
        if (!this.TryGetSession(sessionId, out var renderer))
        {
            return false;
        }

        return renderer.Subscribe(actionIconSources);
    }

    public Boolean Unsubscribe(Int32 sessionId, PId[] pIds)
    {
        if (!this.TryGetSession(sessionId, out var renderer))
        {
            return false;
        }

        return renderer.Unsubscribe(pIds);
    }

    public Boolean UnsubscribeAll(Int32 sessionId)
    {
        if (!this.TryGetSession(sessionId, out var renderer))
        {
            return false;
        }

        return renderer.UnsubscribeAll();
    }

    public Boolean Activate(Int32 sessionId, PId[] pIds)
    {
        if (!this.TryGetSession(sessionId, out var renderer))
        {
            return false;
        }

        return renderer.Activate(pIds);
    }

    public Boolean Deactivate(Int32 sessionId, PId[] pIds)
    {
        if (!this.TryGetSession(sessionId, out var renderer))
        {
            return false;
        }

        return renderer.Deactivate(pIds);
    }
}
