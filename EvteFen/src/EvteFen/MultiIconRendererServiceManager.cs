/*
 * Keeps the image sessions that clients open, keyed by an integer id, and forwards each
 * per-session request to the matching ActionImageSession. Those requests include sending icons,
 * subscribing, unsubscribing, activating, deactivating and stopping. Ids come from an atomic
 * counter, and a session enters the dictionary only after its Start succeeds. Removal and disposal
 * happen in the SessionStopped handler rather than in StopSession. One-off rendering through
 * RenderActionIcon needs no session.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    internal class MultiIconRendererServiceManager : EvteFenManagerBase
    {
        // Message handling
        private readonly ActionIconMessageHandler msgHandler;
        internal ActionIconMessageHandler MessageHandler => this.msgHandler;

        // Keeping track of sessions
        private readonly ConcurrentDictionary<int, ActionImageSession> _sessions = new ConcurrentDictionary<int, ActionImageSession>();
        /// <summary>
        /// Only changed through Interlocked.Increment, so the first id handed out is 1 and no id is
        /// issued twice; a failed start still uses up its id.
        /// </summary>
        private int lastSessionId = 0;

        public MultiIconRendererServiceManager(EvteFen service)
            : base(service)
        {
            msgHandler = new ActionIconMessageHandler(service, this);
        }

        public bool Start() 
        {
            Tracer.Trace("Starting MultiIconRendererServiceManager");
            return true;
        }
        public bool Stop() 
        {
            Tracer.Trace($"Stopping MultiIconRendererServiceManager with {this._sessions.Count} remaining sessions");

            // In case sessions are not stopped gracefully, stop them.
            // All sessions normally should be stopped by clients before the service is stopped
            foreach (var session in this._sessions.Values)
            {
                // Enumerating a ConcurrentDictionary while entries are removed does not throw, so
                // the loop keeps going even if a stop leads to removal through OnSessionStopped.
                session.Stop();
            }
            // Clears whatever entries remain, so the dictionary is empty after the service stops.
            _sessions.Clear();
            return true;
        }

        // Shared methods for multi icon renderers

        public bool SendActionIcons(int sessionId, ActionIconDescriptor[] actionIconDescriptors)
        {
            if (TryGetSession(sessionId, out ActionImageSession session)) 
            { 
                return session.SendActionIcons(actionIconDescriptors);
            }

            return false;
        }

        public byte[] RenderActionIcon(ActionIconDescriptor actionIconDescriptor, BitmapImageFormat bitmapImageFormat)
        {
            // Uses no rotation and no builder flags, and builds and encodes the image in the same
            // format; a null image yields a null result instead of an exception.
            var actionimage = ActionImageRenderer.CreateActionImage(EvteFen.PluginManager, actionIconDescriptor, BitmapRotation.None, ActionImageBuilderFlags.None, bitmapImageFormat);
            if (actionimage == null)
            {
                Tracer.Warning($"Failed to create action image for {actionIconDescriptor.ActionId} ({actionIconDescriptor.ActionName})");
                return null;
            }
            return actionimage.ToArray(bitmapImageFormat);
        }

        // Session related methods

        public bool HasSession(int sessionId)
        {
            return _sessions.ContainsKey(sessionId);
        }

        public bool StartSession(string clientType, string clientId, BitmapImageFormat bitmapImageFormat, out int sessionId) 
        {
            // The atomic increment keeps ids unique across threads; for example, if ids 1 and 2
            // were issued and the next start fails, id 3 is lost and the next successful start
            // gets 4.
            sessionId = Interlocked.Increment(ref lastSessionId);

            var session = new ActionImageSession(EvteFen.PluginManager, sessionId, clientType, clientId, bitmapImageFormat);
            if (!session.Start())
            {
                Tracer.Warning($"Failed to start session {sessionId} for {clientType}");
                // A session that fails to start is disposed and never added, so no id lookup will
                // find it.
                session.Dispose();
                return false;
            }            

            Tracer.Trace($"Started session {sessionId} for {clientType}");
            // The handler is attached before the entry is added, and that handler is what later
            // removes and disposes the session.
            session.SessionStopped += OnSessionStopped;
            _sessions.TryAdd(sessionId, session);

            return true;
        }

        public bool StopSession(int sessionId) 
        {
            if (TryGetSession(sessionId, out ActionImageSession session))
            {
                // The entry is not removed here; only OnSessionStopped removes it from the
                // dictionary.
                return session.Stop();
            }
            return false;
        }

        private void OnSessionStopped(object sender, MultiIconRendererSessionStoppedEventArgs args)
        {
            // TryRemove lets only one caller succeed, so the handler is detached and the session
            // disposed at most once per id, even if the event arrives twice.
            if (_sessions.TryRemove(args.SessionId, out ActionImageSession session))
            {
                session.SessionStopped -= OnSessionStopped;
                session.Dispose();
                Tracer.Trace($"Stopped session {args.SessionId} for {args.ClientType}");
            }
            else
            {
                Tracer.Warning($"No session found for stopping with id {args.SessionId}");
            }
        }

        // Helper methods
        private bool TryGetSession(int sessionId, out ActionImageSession session)
        {
            // Every per-session method goes through here, so an unknown id logs a warning and
            // makes the caller return false.
            if (!_sessions.TryGetValue(sessionId, out session))
            {
                Tracer.Warning($"No session found with id {sessionId}");
                return false;
            }
            return true;
        }

        public bool Subscribe(int sessionId, ActionIconDescriptor[] actionIconDescriptors)
        {
            if (TryGetSession(sessionId, out ActionImageSession session))
            {
                return session.Subscribe(actionIconDescriptors);
            }

            return false;

        }

        public bool Unsubscribe(int sessionId, int[] actionIds)
        {
            if (TryGetSession(sessionId, out ActionImageSession session))
            {
                return session.Unsubscribe(actionIds);
            }
            return false;
        }

        public bool UnsubscribeAll(int sessionId)
        {
            if (TryGetSession(sessionId, out ActionImageSession session))
            {
                return session.UnsubscribeAll();
            }
            return false;
        }

        public bool Activate(int sessionId, int[] actionIds)
        {
            if (TryGetSession(sessionId, out ActionImageSession session))
            {
                return session.Activate(actionIds);
            }
            return false;
        }

        public bool Deactivate(int sessionId, int[] actionIds)
        {
            if (TryGetSession(sessionId, out ActionImageSession session))
            {
                return session.Deactivate(actionIds);
            }
            return false;
        }
    }
}
