    /*
     * Turns requests on one message channel into calls on a shared IconRendererManager, which
     * holds the sessions and subscriptions. Each handler follows the same path: read parameters
     * and data from the ZalbevanMessageRequest, reject unknown sessions, empty arrays or unknown
     * image formats, write a trace line, then call the manager. A false result from the manager
     * becomes an exception. The session id that StartSession returns is the one the subscription
     * handlers later expect. RenderActionIcons works either inside a session or without one, and
     * the two nested classes shape the data sent back to the caller.
     */
    using System;
    using System.Collections.Generic;

    using Zalbevan;
    using EvteFen;

    /// <summary>
    /// Message channel handler that maps session, rendering, template and subscription requests
    /// onto IconRendererManager. Each handler returns true or a data list on success, and throws
    /// ZalbevanException for invalid input or when the manager reports failure.
    /// </summary>
    internal class ActionIconMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Shared by every handler. A session id counts as valid only if this manager reports it
        /// through HasSession.
        /// </summary>
        private readonly IconRendererManager _manager;

        /// <summary>
        /// Passes null as the second base argument and takes the channel name from a string
        /// resource rather than a literal.
        /// </summary>
        public ActionIconMessageHandler(Zalbevan.EvteFen service, IconRendererManager manager)
            : base(service, null)
        {
            base.ChannelName = StringResources.Lookup(23024);
            this._manager = manager;
        }

        /// <summary>
        /// Reads the required sessionId and throws InvalidParameter for an id the manager does not
        /// know, so the subscription handlers below reach the manager only with ids it has
        /// reported.
        /// </summary>
        private int GetSessionId(ZalbevanMessageRequest request)
        {
            var sessionId = request.GetRequiredParameterInt32("sessionId");
            if (!this._manager.HasSession(sessionId))
            {
                throw new ZalbevanException($"The session reference with sessionId={sessionId} does not exist", ZalbevanErrorCodes.InvalidParameter);
            }
            return sessionId;
        }

        /// <summary>
        /// Matching ignores case, so "JPG" or "Png" are accepted, but only these three exact names
        /// pass; "jpeg" throws. The error text uses the name as the caller sent it, not the lowered
        /// copy.
        /// </summary>
        private BitmapImageFormat GetBitmapImageFormat(ZalbevanMessageRequest request)
        {
            var formatName = request.GetRequiredParameterString("imageFormat");
            var lowerFormatName = formatName.ToLowerInvariant();
            if (lowerFormatName == "jpg")
            {
                return BitmapImageFormat.Jpeg;
            }
            if (lowerFormatName == "png")
            {
                return BitmapImageFormat.Png;
            }
            if (lowerFormatName == "rgb565")
            {
                return BitmapImageFormat.Rgb565;
            }
            throw new ZalbevanException("Unsupported bitmap image format: " + formatName + StringResources.Lookup(23963), ZalbevanErrorCodes.InvalidParameter, null);
        }

        private object RenderActionIcons(ZalbevanMessageRequest request)
        {
            // Optional here, unlike the other handlers: a missing sessionId reads as 0. Any value
            // of 0 or below selects image mode, so sessionId=-3 renders and returns icons with no
            // session check at all.
            var sessionId = request.GetParameterInt32("sessionId", 0);
            // The format is read before the mode is chosen, so a request without imageFormat
            // throws even when it targets a session.
            var bitmapImageFormat = GetBitmapImageFormat(request);
            var idAndStateArray = request.GetDataAsArray<ActionIconRequest>();
            if (idAndStateArray == null || idAndStateArray.Length == 0)
            {
                throw new ZalbevanException("An array of action IDs and states must be supplied", ZalbevanErrorCodes.InvalidParameter);
            }
            var sendToSession = sessionId > 0;
            Tracer.Trace(string.Format("Rendering action icons {0}: sessionId: {1}, number of action icons: {2}, image format: {3}", new object[]
            {
                sendToSession ? "in session" : "for images",
                sessionId,
                idAndStateArray.Length,
                bitmapImageFormat
            }));
            // Session mode hands the whole array to the manager in one call, and the caller gets
            // only true back, not image data.
            if (sendToSession)
            {
                if (!this._manager.HasSession(sessionId))
                {
                    throw new ZalbevanException($"The session reference with sessionId={sessionId} does not exist", ZalbevanErrorCodes.InvalidParameter);
                }
                this._manager.SendActionIcons(sessionId, idAndStateArray);
                return true;
            }
            else
            {
                // Image mode renders each request separately and base64-encodes the bytes. Results
                // keep the input order and keep duplicates, so three requests give three entries.
                var results = new List<ActionIconData>(idAndStateArray.Length);
                foreach (var idAndState in idAndStateArray)
                {
                    byte[] iconBytes = this._manager.RenderActionIcon(idAndState, bitmapImageFormat);
                    var item = new ActionIconData
                    {
                        ActionId = idAndState.ActionId,
                        ActionIcon = iconBytes.ToBase64String()
                    };
                    results.Add(item);
                }
                return results;
            }
        }

        private object GetDefaultActionIconTemplates(ZalbevanMessageRequest request)
        {
            // The action names arrive as the message's data array, not as a named parameter.
            var defaultActionNames = request.GetDataAsStringArray();
            if (defaultActionNames == null || defaultActionNames.Length == 0)
            {
                throw new ZalbevanException("An array of default action names must be provided", ZalbevanErrorCodes.InvalidParameter);
            }
            Tracer.Trace(string.Format("Getting default action icon templates: number of action icon templates: {0}, paths:\r\n{1}", defaultActionNames.Length, string.Join("\r\n", defaultActionNames)));

            var templates = new List<ActionIconTemplateEntry>(defaultActionNames.Length);
            foreach (var actionName in defaultActionNames)
            {
                // For each name, an existing plugin template is tried first, then one is created
                // at the default image size. If both fail, the entry gets a null template instead
                // of an error. The result therefore has one entry per name, in input order.
                var actionString = new ActionString(actionName);
                ActionIcon actionIcon;
                if (!EvteFen.PluginManager.TryGetPluginActionIconTemplate(actionString, out actionIcon)
                    && !EvteFen.PluginManager.TryCreatePluginActionIconTemplate(actionString, null, PluginImageSize.Default, out actionIcon))
                {
                    actionIcon = null;
                }
                var item = new ActionIconTemplateEntry
                {
                    ActionName = actionName,
                    ActionIconTemplate = actionIcon
                };
                templates.Add(item);
            }
            return templates;
        }

        private object StartSession(ZalbevanMessageRequest request)
        {
            // Both device strings are required, and the image format is checked before the manager
            // is asked to start anything.
            var deviceSerialNumber = request.GetRequiredParameterString("deviceSerialNumber");
            var deviceVersionNumber = request.GetRequiredParameterString("deviceVersionNumber");
            var bitmapImageFormat = GetBitmapImageFormat(request);
            Tracer.Trace(string.Format("Starting session: device serial number: {0}, device version number: {1}, bitmap image format: {2}", deviceSerialNumber, deviceVersionNumber, bitmapImageFormat));

            // A false result is reported as SessionReferenceInUse. On success the new id is
            // wrapped in a SessionKey, which the caller passes as sessionId in later requests.
            if (!this._manager.StartSession(deviceSerialNumber, deviceVersionNumber, bitmapImageFormat, out var sessionId))
            {
                throw new ZalbevanException("Could not start a session for device serial number " + deviceVersionNumber + StringResources.Lookup(10767), ZalbevanErrorCodes.SessionReferenceInUse);
            }
            return new SessionKey<int>(sessionId);
        }

        private object StopSession(ZalbevanMessageRequest request)
        {
            // Reads and checks the id inline rather than through GetSessionId, so the trace line
            // is written even for an unknown session.
            var sessionId = request.GetRequiredParameterInt32("sessionId");
            Tracer.Trace($"Stopping session: sessionId: {sessionId}");

            if (!this._manager.HasSession(sessionId))
            {
                throw new ZalbevanException($"The session reference with sessionId={sessionId} does not exist", ZalbevanErrorCodes.InvalidParameter);
            }
            // A known session can still fail to stop; that failure is reported with
            // SessionReferenceInUse rather than InvalidParameter.
            if (!this._manager.StopSession(sessionId))
            {
                throw new ZalbevanException($"Could not stop a session for session reference with sessionId={sessionId}", ZalbevanErrorCodes.SessionReferenceInUse);
            }
            return true;
        }

        private object SubscribeToActionIconChanges(ZalbevanMessageRequest request)
        {
            // The session is checked before the data is read, so an unknown session is reported
            // even when the subscription array is also empty.
            var sessionId = this.GetSessionId(request);
            var subscriptionData = request.GetDataAsArray<ActionIconRequest>();
            if (subscriptionData == null || subscriptionData.Length == 0)
            {
                throw new ZalbevanException("An array of subscription data must be provided", ZalbevanErrorCodes.InvalidParameter);
            }
            Tracer.Trace($"Subscribing to action icon changes: sessionId: {sessionId}, number of subscriptions: {subscriptionData.Length}");

            // Customizations and template are logged only as present or absent, which keeps each
            // trace line short.
            foreach (var entry in subscriptionData)
            {
                Tracer.Trace($@"· Subscription data: actionId: {entry.ActionId}, actionName: {entry.ActionName}, actionIconCustomizations: {entry.ActionIconCustomizations != null}, actionIconTemplate: {entry.ActionIconTemplate != null}, width: {entry.Width}, height: {entry.Height}, isActive: {entry.IsActive}");
            }

            // The whole array goes to the manager in one call, and any false result fails the
            // entire request.
            if (!this._manager.Subscribe(sessionId, subscriptionData))
            {
                throw new ZalbevanException($"Could not subscribe to action icon changes with sessionId={sessionId}", ZalbevanErrorCodes.SessionReferenceInUse);
            }
            return true;
        }

        private object UnsubscribeFromActionIconChanges(ZalbevanMessageRequest request)
        {
            var sessionId = this.GetSessionId(request);
            // The subscription ids come from the message data as integers. An empty or missing
            // array is rejected before the manager is called.
            var subscriptionIds = request.GetDataAsArray<int>();
            if (subscriptionIds == null || subscriptionIds.Length == 0)
            {
                throw new ZalbevanException("An array of subscription IDs must be provided", ZalbevanErrorCodes.InvalidParameter);
            }
            Tracer.Trace(string.Format(@"Unsubscribing from action icon changes: sessionId: {0}, number of subscriptions: {1}
subscriptionIds: {2}", sessionId, subscriptionIds.Length, string.Join(", ", subscriptionIds)));

            if (!this._manager.Unsubscribe(sessionId, subscriptionIds))
            {
                throw new ZalbevanException($"Could not unsubscribe from action icon changes with sessionId={sessionId}", ZalbevanErrorCodes.SessionReferenceInUse);
            }
            return true;
        }

        /// <summary>
        /// No data array is needed; the session id alone selects the subscriptions to remove.
        /// </summary>
        private object UnsubscribeFromAllActionIconChanges(ZalbevanMessageRequest request)
        {
            var sessionId = this.GetSessionId(request);
            Tracer.Trace($"Unsubscribing from all action icon changes: sessionId: {sessionId}");

            if (!this._manager.UnsubscribeAll(sessionId))
            {
                throw new ZalbevanException($"Could not unsubscribe from all action icon changes with sessionId={sessionId}", ZalbevanErrorCodes.SessionReferenceInUse);
            }
            return true;
        }

        /// <summary>
        /// Follows the same steps as the unsubscribe handler but calls Activate, so the same id
        /// list is checked the same way.
        /// </summary>
        private object ActivateActionIconSubscriptions(ZalbevanMessageRequest request)
        {
            var sessionId = this.GetSessionId(request);
            var subscriptionIds = request.GetDataAsArray<int>();
            if (subscriptionIds == null || subscriptionIds.Length == 0)
            {
                throw new ZalbevanException("An array of subscription IDs must be provided", ZalbevanErrorCodes.InvalidParameter);
            }
            Tracer.Trace(string.Format(@"Activating action icon subscriptions: sessionId: {0}, number of subscriptions: {1}
subscriptionIds: {2}", sessionId, subscriptionIds.Length, string.Join(", ", subscriptionIds)));

            if (!this._manager.Activate(sessionId, subscriptionIds))
            {
                throw new ZalbevanException($"Could not activate action icon change subscriptions with sessionId={sessionId}", ZalbevanErrorCodes.SessionReferenceInUse);
            }
            return true;
        }

        /// <summary>
        /// Mirror of ActivateActionIconSubscriptions that calls Deactivate, with the same checks
        /// and error codes.
        /// </summary>
        private object DeactivateActionIconSubscriptions(ZalbevanMessageRequest request)
        {
            var sessionId = this.GetSessionId(request);
            var subscriptionIds = request.GetDataAsArray<int>();
            if (subscriptionIds == null || subscriptionIds.Length == 0)
            {
                throw new ZalbevanException("An array of subscription IDs must be provided", ZalbevanErrorCodes.InvalidParameter);
            }
            Tracer.Trace(string.Format(@"Deactivating action icon subscriptions: sessionId: {0}, number of subscriptions: {1}
subscriptionIds: {2}", sessionId, subscriptionIds.Length, string.Join(", ", subscriptionIds)));

            if (!this._manager.Deactivate(sessionId, subscriptionIds))
            {
                throw new ZalbevanException($"Could not deactivate action icon change subscriptions with sessionId={sessionId}", ZalbevanErrorCodes.SessionReferenceInUse);
            }
            return true;
        }

        /// <summary>
        /// One image-mode result: the ActionId copied from the request and the rendered icon as a
        /// base64 string.
        /// </summary>
        private class ActionIconData
        {
            public int ActionId { get; set; }

            public string ActionIcon { get; set; }
        }

        /// <summary>
        /// One template-lookup result. The name is the one the caller sent, and ActionIconTemplate
        /// is null when neither lookup nor creation produced a template.
        /// </summary>
        private class ActionIconTemplateEntry
        {
            public string ActionName { get; set; }

            public ActionIcon ActionIconTemplate { get; set; }
        }
    }
