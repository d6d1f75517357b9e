/*
 * Maps incoming requests on one action-icon channel onto calls to a shared
 * MultiIconRendererServiceManager and turns each outcome into either a return value or a
 * ZalbevanException. StartSession opens a renderer session and returns its id. Later calls pass
 * that id back, and GetSessionId or an inline HasSession check rejects unknown ids before any work
 * is done. Rendering can return icons inline or push them to a session. Subscription calls
 * register, remove, activate or deactivate per-action change tracking inside a session. Every
 * handler checks its inputs before it calls the manager, so a bad request fails without touching
 * session state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalbevan;
using EvteFen;

/// <summary>
/// Serves one message channel for action-button icons: session start and stop, icon rendering,
/// default templates, and per-session change subscriptions. Every handler either returns a result
/// or throws an ZalbevanException carrying an error code.
/// </summary>
internal class ActionIconMessageHandler : EvteFenMessageHandler
{
    /// <summary>
    /// Single manager shared by all handlers; it owns the session table, so every session check and
    /// change goes through it.
    /// </summary>
    private readonly MultiIconRendererServiceManager rendererServiceManager;

    public ActionIconMessageHandler(EvteFen evteFen, MultiIconRendererServiceManager rendererServiceManager)
        : base(evteFen, null)
    {
        // ChannelName comes from a string resource, not a literal, like every parameter name,
        // message and trace text in this class.
        ChannelName = StringResources.GetString(1941);
        this.rendererServiceManager = rendererServiceManager;
    }

    /// <summary>
    /// Reads a required int parameter and throws SessionNotFound unless the manager knows that id,
    /// so callers past this line can assume the session exists.
    /// </summary>
    private int GetSessionId(ZalbevanMessageRequest request)
    {
        int sessionId = request.GetRequiredParameterInt32(StringResources.GetString(1161));
        if (!this.rendererServiceManager.HasSession(sessionId))
        {
            throw new ZalbevanException(StringResources.GetString(1174) + sessionId, ZalbevanErrorCodes.SessionNotFound);
        }

        return sessionId;
    }

    /// <summary>
    /// Accepts only three format names and throws InvalidParameter for any other value. Both
    /// StartSession and RenderActionIcons call it, so a missing or unknown format fails either
    /// request.
    /// </summary>
    private BitmapImageFormat GetBitmapImageFormat(ZalbevanMessageRequest request)
    {
        string formatName = request.GetRequiredParameterString(StringResources.GetString(31310));

        // The request value is lowercased with the invariant culture before it is compared; the
        // error message still quotes the caller's original spelling.
        string lowerFormatName = formatName.ToLowerInvariant();

        if (lowerFormatName == StringResources.GetString(31317))
        {
            return BitmapImageFormat.Png;
        }

        if (lowerFormatName == StringResources.GetString(31266))
        {
            return BitmapImageFormat.Jpeg;
        }

        if (lowerFormatName == StringResources.GetString(31273))
        {
            return BitmapImageFormat.Bmp;
        }

        throw new ZalbevanException(StringResources.GetString(31270) + formatName + StringResources.GetString(31257), ZalbevanErrorCodes.InvalidParameter);
    }

    private object RenderActionIcons(ZalbevanMessageRequest request)
    {
        // The session id is optional here and defaults to 0, unlike other handlers that require
        // it.
        int sessionId = request.GetParameterInt32(StringResources.GetString(30855), 0);

        // The format is read and checked even when the icons are sent to a session, so a request
        // without a valid format fails on both paths.
        BitmapImageFormat imageFormat = GetBitmapImageFormat(request);

        ActionIconDescriptor[] descriptors = request.GetDataAsArray<ActionIconDescriptor>();

        if (descriptors == null
            || descriptors.Length == 0)
        {
            throw new ZalbevanException(StringResources.GetString(30815), ZalbevanErrorCodes.InvalidParameter);
        }

        // Any id above zero selects the push path. A value of 0 or a negative value renders
        // inline, and no session lookup happens on that path.
        bool sendToSession = sessionId > 0;

        Tracer.Trace(StringResources.GetString(32766) + sessionId + StringResources.GetString(32701) + sendToSession + StringResources.GetString(30736) + descriptors.Length + StringResources.GetString(30745));

        // Push path: the session must exist, the descriptors go to the manager in one call, and
        // the caller gets only true back, not the image data.
        if (sendToSession)
        {
            if (!this.rendererServiceManager.HasSession(sessionId))
            {
                throw new ZalbevanException(StringResources.GetString(30779) + sessionId, ZalbevanErrorCodes.SessionNotFound);
            }

            this.rendererServiceManager.SendActionIcons(sessionId, descriptors);
            return true;
        }

        // Inline path: each descriptor is rendered in the requested format and returned as Base64
        // text, in input order. If two descriptors share an ActionId, both results are kept.
        List<ActionIconResult> results = new List<ActionIconResult>(descriptors.Length);

        foreach (ActionIconDescriptor descriptor in descriptors)
        {
            string iconData = this.rendererServiceManager.RenderActionIcon(descriptor, imageFormat).ToBase64String();

            results.Add(new ActionIconResult()
            {
                ActionId = descriptor.ActionId,
                ActionIcon = iconData
            });
        }

        return results;
    }

    private object GetDefaultActionIconTemplates(ZalbevanMessageRequest request)
    {
        // The payload is a plain string array of action names, not descriptors. Null or empty
        // fails with InvalidParameter.
        string[] actionNames = request.GetDataAsStringArray();

        if (actionNames == null
            || actionNames.Length == 0)
        {
            throw new ZalbevanException(StringResources.GetString(32440), ZalbevanErrorCodes.InvalidParameter);
        }

        Tracer.Trace(StringResources.GetString(32407) + actionNames.Length + StringResources.GetString(32310) + string.Join(StringResources.GetString(32061), actionNames) + StringResources.GetString(32063));

        List<ActionIconTemplateItem> templates = new List<ActionIconTemplateItem>(actionNames.Length);

        foreach (string actionName in actionNames)
        {
            ActionString actionString = new ActionString(actionName);

            ActionIcon template;

            // First tries to look up an existing plugin template. If none exists, it tries to
            // create one with no extra argument and PluginImageSize.None.
            if (!EvteFen.PluginManager.TryGetPluginActionIconTemplate(actionString, out template)
                && !EvteFen.PluginManager.TryCreatePluginActionIconTemplate(actionString, null, PluginImageSize.None, out template))
            {
                // When both attempts fail, the entry is still added with a null template, so the
                // result always has one item per input name, in input order.
                template = null;
            }

            templates.Add(new ActionIconTemplateItem()
            {
                ActionName = actionName,
                ActionIconTemplate = template
            });
        }

        return templates;
    }

    private object StartSession(ZalbevanMessageRequest request)
    {
        // Client name, target name and format are all required, so a missing one throws before any
        // session is created.
        string clientName = request.GetRequiredParameterString(StringResources.GetString(31934));

        string targetName = request.GetRequiredParameterString(StringResources.GetString(28896));

        BitmapImageFormat imageFormat = GetBitmapImageFormat(request);

        Tracer.Trace(StringResources.GetString(28870) + clientName + StringResources.GetString(28958) + targetName + StringResources.GetString(28919) + imageFormat);

        int sessionId;

        // The manager reports failure by returning false, which is turned into OperationFailed
        // naming the target. On success the new id is wrapped in PluginCommandResponse<int>
        // instead of the bare true the other handlers return.
        if (!this.rendererServiceManager.StartSession(clientName, targetName, imageFormat, out sessionId))
        {
            throw new ZalbevanException(StringResources.GetString(28704) + targetName + StringResources.GetString(30690), ZalbevanErrorCodes.OperationFailed);
        }

        return new PluginCommandResponse<int>(sessionId);
    }

    private object StopSession(ZalbevanMessageRequest request)
    {
        // Reads the id under its own parameter key instead of calling GetSessionId, then repeats
        // the existence check inline.
        int sessionId = request.GetRequiredParameterInt32(StringResources.GetString(30450));

        Tracer.Trace(StringResources.GetString(30304) + sessionId);

        // The existence check comes before StopSession so an unknown id is reported as
        // SessionNotFound rather than OperationFailed.
        if (!this.rendererServiceManager.HasSession(sessionId))
        {
            throw new ZalbevanException(StringResources.GetString(30338) + sessionId, ZalbevanErrorCodes.SessionNotFound);
        }

        if (!this.rendererServiceManager.StopSession(sessionId))
        {
            throw new ZalbevanException(StringResources.GetString(30302) + sessionId, ZalbevanErrorCodes.OperationFailed);
        }

        return true;
    }

    private object SubscribeToActionIconChanges(ZalbevanMessageRequest request)
    {
        // The session is checked before the payload, so a request with both a bad id and no
        // descriptors reports SessionNotFound.
        int sessionId = GetSessionId(request);

        ActionIconDescriptor[] descriptors = request.GetDataAsArray<ActionIconDescriptor>();

        if (descriptors == null
            || descriptors.Length == 0)
        {
            throw new ZalbevanException(StringResources.GetString(30036), ZalbevanErrorCodes.InvalidParameter);
        }

        Tracer.Trace(StringResources.GetString(30004) + sessionId + StringResources.GetString(29891) + descriptors.Length + StringResources.GetString(29748));

        // Traces every descriptor's id, state, name, size, and whether a template and
        // customizations are present, before the manager sees them.
        foreach (ActionIconDescriptor descriptor in descriptors)
        {
            Tracer.Trace(StringResources.GetString(26926) + descriptor.ActionId + StringResources.GetString(27237) + descriptor.IsActive + StringResources.GetString(27629) + descriptor.ActionName + StringResources.GetString(29718) + descriptor.Width + StringResources.GetString(27249) + descriptor.Height + StringResources.GetString(27646) + (descriptor.ActionIconTemplate != null) + StringResources.GetString(29699) + (descriptor.ActionIconCustomizations != null));
        }

        // The whole batch is passed in one call. A false result is reported as OperationFailed for
        // the session, without saying which descriptor caused it.
        if (!this.rendererServiceManager.Subscribe(sessionId, descriptors))
        {
            throw new ZalbevanException(StringResources.GetString(26938) + sessionId, ZalbevanErrorCodes.OperationFailed);
        }

        return true;
    }

    private object UnsubscribeFromActionIconChanges(ZalbevanMessageRequest request)
    {
        int sessionId = GetSessionId(request);

        // The payload is the list of action ids to drop. Null or empty fails before anything
        // changes.
        int[] actionIds = request.GetDataAsArray<int>();

        if (actionIds == null
            || actionIds.Length == 0)
        {
            throw new ZalbevanException(StringResources.GetString(28587), ZalbevanErrorCodes.InvalidParameter);
        }

        Tracer.Trace(StringResources.GetString(28166) + sessionId + StringResources.GetString(28554) + actionIds.Length + StringResources.GetString(28595) + string.Join(StringResources.GetString(28559), actionIds) + StringResources.GetString(28160));

        if (!this.rendererServiceManager.Unsubscribe(sessionId, actionIds))
        {
            throw new ZalbevanException(StringResources.GetString(28246) + sessionId, ZalbevanErrorCodes.OperationFailed);
        }

        return true;
    }

    private object UnsubscribeFromAllActionIconChanges(ZalbevanMessageRequest request)
    {
        // Needs only a valid session id; no payload is read.
        int sessionId = GetSessionId(request);

        Tracer.Trace(StringResources.GetString(27676) + sessionId);

        if (!this.rendererServiceManager.UnsubscribeAll(sessionId))
        {
            throw new ZalbevanException(StringResources.GetString(28063) + sessionId, ZalbevanErrorCodes.OperationFailed);
        }

        return true;
    }

    /// <summary>
    /// Same checks as unsubscribe: valid session, then a non-empty id array, then a single call
    /// whose false result becomes OperationFailed.
    /// </summary>
    private object ActivateActionIconSubscriptions(ZalbevanMessageRequest request)
    {
        int sessionId = GetSessionId(request);

        int[] actionIds = request.GetDataAsArray<int>();

        if (actionIds == null
            || actionIds.Length == 0)
        {
            throw new ZalbevanException(StringResources.GetString(25554), ZalbevanErrorCodes.InvalidParameter);
        }

        Tracer.Trace(StringResources.GetString(25119) + sessionId + StringResources.GetString(25140) + actionIds.Length + StringResources.GetString(25088) + string.Join(StringResources.GetString(24871), actionIds) + StringResources.GetString(24896));

        if (!this.rendererServiceManager.Activate(sessionId, actionIds))
        {
            throw new ZalbevanException(StringResources.GetString(24902) + sessionId, ZalbevanErrorCodes.OperationFailed);
        }

        return true;
    }

    /// <summary>
    /// Mirror of the activate handler; only the manager call and the message resources differ.
    /// </summary>
    private object DeactivateActionIconSubscriptions(ZalbevanMessageRequest request)
    {
        int sessionId = GetSessionId(request);

        int[] actionIds = request.GetDataAsArray<int>();

        if (actionIds == null
            || actionIds.Length == 0)
        {
            throw new ZalbevanException(StringResources.GetString(24670), ZalbevanErrorCodes.InvalidParameter);
        }

        Tracer.Trace(StringResources.GetString(26431) + sessionId + StringResources.GetString(25715) + actionIds.Length + StringResources.GetString(24600) + string.Join(StringResources.GetString(26025), actionIds) + StringResources.GetString(24629));

        if (!this.rendererServiceManager.Deactivate(sessionId, actionIds))
        {
            throw new ZalbevanException(StringResources.GetString(26031) + sessionId, ZalbevanErrorCodes.OperationFailed);
        }

        return true;
    }

    /// <summary>
    /// Item shape for inline renders: the descriptor's ActionId paired with the Base64-encoded
    /// image.
    /// </summary>
    private class ActionIconResult
    {
        public int ActionId { get; set; }

        public string ActionIcon { get; set; }
    }

    /// <summary>
    /// Item shape for template lookups; ActionIconTemplate is null when no template could be found
    /// or created.
    /// </summary>
    private class ActionIconTemplateItem
    {
        public string ActionName { get; set; }

        public ActionIcon ActionIconTemplate { get; set; }
    }
}
