/*
 * Subscribe finds the named event on the owner's runtime type and rebinds the handler into a
 * delegate of that event's own type. It calls the add accessor, then records the owner, event
 * name, delegate and a tag. The unsubscribe methods find records by exact tag or by tag prefix,
 * call the remove accessor with the stored delegate, and drop each record. Dispose removes all of
 * them. Reflection failures are logged rather than thrown; only null arguments to Subscribe throw.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    //################################################################################################################

    // This class is used to subscribe to events of objects by name via reflection, including non-public events.

    public sealed class HiddenEventSubscriber : IDisposable
    {
        /// <summary>
        /// Holds one entry per successful subscription; the stored delegate is exactly the one
        /// handed to the add accessor, and it is passed back to the remove accessor.
        /// </summary>
        private readonly List<EventSubscription> subscriptions = new List<EventSubscription>();

        //############################################################################################################

        public void Dispose() => this.UnsubscribeAll();

        /// <summary>
        /// Returns the tag on success and null on any failure; the null checks sit outside the try,
        /// so those two cases throw instead.
        /// </summary>
        public String Subscribe<TEventArgs>(Object eventOwner, String eventName, Action<Object, TEventArgs> eventHandler, String tagPrefix)
            where TEventArgs : EventArgs
        {
            if (eventOwner == null)
            {
                throw new ArgumentNullException(nameof(eventOwner));
            }
            if (eventHandler == null)
            {
                throw new ArgumentNullException(nameof(eventHandler));
            }
            String tag = null;
            try
            {
                // A prefix of "abc" and event "Changed" give the tag "abc:Changed"; a null prefix
                // gives "hes-:Changed". Two subscriptions to the same event with the same prefix
                // share a tag.
                tag = tagPrefix ?? "hes-";
                tag = $"{tag}:{eventName}";
                Tracer.Verbose($"HiddenEventSubscriber.Subscribe({eventOwner.GetType().FullName}, {eventName}, {tag})");
                if (!this.TryGetEventInfo(eventOwner, eventName, out var eventInfo))
                {
                    return null;
                }
                // Binding fails, and is logged below, unless the event's argument type is
                // TEventArgs or derives from it, because the handler method takes TEventArgs.
                var handlerDelegate = CreateHandlerDelegate<TEventArgs>(eventHandler, eventInfo.EventHandlerType);
                // Passing true also returns a non-public add accessor.
                eventInfo.GetAddMethod(true).Invoke(eventOwner, new[] { handlerDelegate });
                // Recorded only after the add call returned, so a failed add leaves no entry to
                // undo.
                this.subscriptions.Add(new EventSubscription(eventOwner, eventName, handlerDelegate, tag));
                Tracer.Verbose($"HiddenEventSubscriber.Subscribe() {tag} complete.");
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"HiddenEventSubscriber.Subscribe()");
                tag = null;
            }
            return tag;
        }

        public void Unsubscribe(String tag)
        {
            while (true)
            {
                // The search restarts from the start after each removal, so every record with this
                // tag goes, compared case-insensitively.
                var index = this.subscriptions.FindIndex(sub => sub.Tag.EqualsNoCase(tag));
                if (index < 0)
                {
                    break;
                }
                this.Unsubscribe(this.subscriptions[index]);
                this.subscriptions.RemoveAt(index);
            }
        }

        public void UnsubscribeAll(String tagPrefix)
        {
            while (true)
            {
                // Any tag starting with the prefix matches, so "abc" removes both "abc:Changed"
                // and "abc:Closed".
                var index = this.subscriptions.FindIndex(sub => sub.Tag.StartsWithNoCase(tagPrefix));
                if (index < 0)
                {
                    break;
                }
                this.Unsubscribe(this.subscriptions[index]);
                this.subscriptions.RemoveAt(index);
            }
        }

        public void UnsubscribeAll()
        {
            // The list is cleared only after the loop, because removing items inside foreach would
            // throw; the private Unsubscribe catches its own errors, so one failure doesn't stop
            // the rest.
            foreach (var subscription in this.subscriptions)
            {
                this.Unsubscribe(subscription);
            }
            this.subscriptions.Clear();
        }

        /// <summary>
        /// Errors are logged and swallowed, so the calling loops still drop the record even when
        /// the remove accessor fails.
        /// </summary>
        private void Unsubscribe(EventSubscription subscription)
        {
            try
            {
                if (subscription != null)
                {
                    Tracer.Verbose($"HiddenEventSubscriber.Unsubscribe({subscription.EventOwner.GetType().FullName}, {subscription.EventName}");
                    // The event is looked up again by name rather than kept from Subscribe.
                    if (this.TryGetEventInfo(subscription.EventOwner, subscription.EventName, out var eventInfo))
                    {
                        eventInfo.GetRemoveMethod(true).Invoke(subscription.EventOwner, new[] { subscription.EventHandler });
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "HiddenEventSubscriber.Unsubscribe()");
            }
        }

        private Boolean TryGetEventInfo(Object eventOwner, String eventName, out EventInfo eventInfo)
        {
            // Only instance events are searched; static events are not found with these flags.
            eventInfo = eventOwner.GetType().GetEvent(eventName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            if (eventInfo == null)
            {
                Tracer.Error($"Unable to get EventInfo for '{eventName}' in '{eventOwner.GetType().FullName}'");
            }
            return eventInfo != null;
        }

        /// <summary>
        /// The new delegate keeps the handler's target object and method, so the event invokes the
        /// same code as the handler that was passed in.
        /// </summary>
        internal static Delegate CreateHandlerDelegate<TEventArgs>(Delegate eventHandler, Type eventHandlerType) where TEventArgs : EventArgs =>
            Delegate.CreateDelegate(eventHandlerType, eventHandler.Target, eventHandler.Method);

        //############################################################################################################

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
