/*
 * Messages from one web extension arrive on a channel named after its browser. Tab messages report
 * the page URL and title, then raise a named event on the manager. Cursor messages are mapped to
 * cursor event names. Post-processing forwards a request to the extension's plugin through the
 * manager.
 */
using System.Collections.Concurrent;

using Zalbevan;
using EvteFen;

internal class WebExtensionMessageHandler : EvteFenMessageHandler
{
    private readonly WebExtensionManager _webExtensionManager;
    private readonly WebExtension _webExtension;

    /// <summary>
    /// Holds the name of the last cursor event raised, so repeats of the same event are dropped.
    /// </summary>
    private string _lastCursorType = "";

    public WebExtensionMessageHandler(Zalbevan.EvteFen service, WebExtensionManager webExtensionManager,
        WebExtension webExtension) : base(service)
    {
        _webExtensionManager = webExtensionManager;
        _webExtension = webExtension;
        ChannelName = WebExtensionPlugin.GetChannelName(_webExtension.BrowserName);
    }

    public void SendPluginMessage(ZalbevanMessageRequest message) => SendMessage(message);

    protected override bool TryPostProcessRequest(ZalbevanMessageRequest message, out object response)
    {
        _webExtensionManager.SendPluginMessage(_webExtension.PluginName, message);

        // After the request has been forwarded, replies with an empty object and reports it as
        // handled.
        response = new object();
        return true;
    }

    #region Message Handlers

    private object TabActivated(ZalbevanMessageRequest message)
    {
        // The URL change is raised first, then the tab event.
        UrlChanged(message);
        _webExtensionManager.RaiseEvent(WebExtensionEventNames.TabActivated);
        return true;
    }

    private object TabUrlChanged(ZalbevanMessageRequest message)
    {
        UrlChanged(message);
        _webExtensionManager.RaiseEvent(WebExtensionEventNames.NavigationEvents);
        return true;
    }

    private void UrlChanged(ZalbevanMessageRequest message)
    {
        var url = message.GetRequiredParameterString(WebExtensionMessageParameterNames.ParameterNamePageUrl);
        var title = message.GetRequiredParameterString(WebExtensionMessageParameterNames.ParameterNameTitle);

        _webExtensionManager.RaiseUrlChangedEvent(new(url, title));
    }

    private object CursorChanged(ZalbevanMessageRequest message)
    {
        // Lower-casing makes both the table lookup and the "-drag" check below independent of the
        // case of the incoming type.
        var cursorType = message.GetRequiredParameterString(WebExtensionMessageParameterNames.ParameterNameCursorType).ToLowerInvariant();

        if (RaiseCursorChangedEvent(cursorType))
        {
            return true;
        }

        // A type ending in "-drag" with no entry of its own is reported as "default". Other
        // unknown types are logged and return false.
        if (cursorType.EndsWithExactly("-drag"))
        {
            return RaiseCursorChangedEvent("default");
        }

        Tracer.Warning($"WebExtensionMessageHandler.CursorChanged: {cursorType} unsupported cursor type");
        return false;
    }

    private bool RaiseCursorChangedEvent(string cursorType)
    {
        if (WebExtensionEventNames.CursorChangedEventNames.TryGetValue(cursorType, out var eventName))
        {
            if (eventName.EqualsNoCase(_lastCursorType))
            {
                // Return true without raising if the eventName is the same as the last one
                return true;
            }

            _lastCursorType = eventName;
            _webExtensionManager.RaiseEvent(eventName);

            return true;
        }

        return false;
    }

    #endregion
}
