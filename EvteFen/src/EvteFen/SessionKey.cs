namespace EvteFen
{
    using System;

    /// <summary>
    /// The answer to a session start: the id the client names the session by in its later
    /// requests ("sessionId").
    /// </summary>
    public class SessionKey<T>
    {
        public SessionKey(T sessionId)
        {
            this.SessionId = sessionId;
        }

        public T SessionId { get; }
    }
}
