/*
 * Attaches handlers to non-public instance events of arbitrary objects through reflection and
 * records each successful subscription under a string tag. Each handler delegate is rebuilt as the
 * event's own delegate type before the private add accessor is invoked. Tags are a prefix plus a
 * fixed marker plus the event name, so callers can later detach one subscription by exact tag, all
 * subscriptions whose tag starts with a prefix, or everything at once. Detaching looks the event
 * up again by name and invokes its private remove accessor with the stored delegate, and Dispose
 * detaches whatever is still recorded. Reflection failures are logged rather than thrown.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    public sealed class HiddenEventSubscriber : IDisposable
    {
        private readonly List<EventSubscription> handlers = new List<EventSubscription>();

        public void Dispose()
        {
            this.UnsubscribeAll();
        }

        public string Subscribe<TEventArgs>(Object eventOwner, string eventName, Action<Object, TEventArgs> eventHandler, String tagPrefix) where TEventArgs : EventArgs
        {
            String tag = null;
            try
            {
                // With a null prefix and event name "Changed", the tag is "pid_const_he_Changed".
                tag = (tagPrefix ?? "pid_") + "const_he_" + eventName;
                if (!this.TryGetEventInfo(eventOwner, eventName, out var eventInfo))
                {
                    Tracer.Verbose($"HiddenEventSubscriber.Subscribe(): Not subscribed to {eventName} in {eventOwner.GetType().FullName}");
                    // The tag is still returned when the event is missing, but nothing is
                    // recorded, so a later Unsubscribe with it finds no entry.
                    return tag;
                }

                var reboundDelegate = HiddenEventSubscriber.RebindDelegate<TEventArgs>(eventHandler, eventInfo.EventHandlerType);
                // Passing true lets GetAddMethod return a non-public accessor, which these events
                // need.
                eventInfo.GetAddMethod(true).Invoke(eventOwner, new Delegate[] { reboundDelegate });
                // The subscription is recorded only after the add accessor succeeded, so the list
                // holds only live subscriptions.
                this.handlers.Add(new EventSubscription(eventOwner, eventName, reboundDelegate, tag));
                Tracer.Verbose($"HiddenEventSubscriber.Subscribe(): Subscribed to {eventName} in {eventOwner.GetType().FullName} with tag = {tag}");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "HiddenEventSubscriber.Subscribe(): Exception occurred");
                // A null tag tells the caller that subscribing failed.
                tag = null;
            }

            return tag;
        }

        public void Unsubscribe(String tag)
        {
            // Matching ignores case, and only the first match is removed even if the same tag was
            // recorded more than once.
            var index = this.handlers.FindIndex(x => x.Tag.EqualsNoCase(tag));
            if (index >= 0)
            {
                this.Unsubscribe(this.handlers[index]);
                this.handlers.RemoveAt(index);
            }
        }

        public void UnsubscribeAll(String tagPrefix)
        {
            // The search restarts from the start after each removal, because RemoveAt shifts the
            // indexes of later entries.
            while (true)
            {
                var index = this.handlers.FindIndex(x => x.Tag.StartsWithNoCase(tagPrefix));
                if (index < 0)
                {
                    break;
                }

                this.Unsubscribe(this.handlers[index]);
                this.handlers.RemoveAt(index);
            }
        }

        public void UnsubscribeAll()
        {
            foreach (var entry in this.handlers)
            {
                this.Unsubscribe(entry);
            }
            // The list is cleared after the loop, since removing entries inside the foreach would
            // invalidate the enumerator.
            this.handlers.Clear();
        }

        private void Unsubscribe(EventSubscription entry)
        {
            if (entry == null)
            {
                return;
            }

            EventInfo eventInfo = null;
            try
            {
                if (!this.TryGetEventInfo(entry.EventOwner, entry.EventName, out eventInfo))
                {
                    return;
                }

                eventInfo.GetRemoveMethod(true).Invoke(entry.EventOwner, new Delegate[] { entry.EventHandler });
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "HiddenEventSubscriber.Unsubscribe(): Exception occurred");
            }
        }

        private Boolean TryGetEventInfo(Object owner, String eventName, out EventInfo eventInfo)
        {
            // Only non-public instance events are searched, so an event declared public is not
            // found by this lookup.
            eventInfo = owner.GetType().GetEvent(eventName, BindingFlags.NonPublic | BindingFlags.Instance);
            if (eventInfo == null)
            {
                Tracer.Error($"HiddenEventSubscriber.GetEventInfo(): No event {eventName} in {owner.GetType().FullName}");
            }

            return eventInfo != null;
        }

        internal static Delegate RebindDelegate<TEventArgs>(Delegate action, Type targetType) where TEventArgs : EventArgs
        {
            // The handler's target and method are bound to the event's delegate type; an
            // incompatible signature makes CreateDelegate throw, and Subscribe catches that.
            return Delegate.CreateDelegate(targetType, action.Target, action.Method);
        }

        /// <summary>
        /// The owner is held by a strong reference, so it stays reachable until its subscription is
        /// removed.
        /// </summary>
        private class EventSubscription
        {
            public Object EventOwner { get; }

            public String EventName { get; }

            public Delegate EventHandler { get; }

            public String Tag { get; }

            public EventSubscription(Object eventOwner, String eventName, Delegate eventHandler, String tag)
            {
                this.EventOwner = eventOwner;
                this.EventName = eventName;
                this.EventHandler = eventHandler;
                this.Tag = tag;
            }
        }
    }
}
