/*
 * Connects one browser extension to the service over a channel named after its browser. Each
 * request that reaches TryPostProcessRequest is forwarded to the extension's plugin by name and
 * reported as handled. Tab activation and URL changes raise a URL-changed event carrying the tab's
 * URL and title, followed by a website event. Cursor changes are mapped through a name table, and
 * the matching event is raised only when it differs from the last one sent.
 */
using System;
using Zalbevan;
using EvteFen;

internal class WebExtensionMessageHandler : EvteFenMessageHandler
{
    private readonly WebExtensionManager webExtensionManager;
    private readonly WebExtension webExtension;
    /// <summary>
    /// Holds the last cursor event name raised, compared case-insensitively to suppress repeats.
    /// </summary>
    private String lastCursor = "";

    public WebExtensionMessageHandler(EvteFen service, WebExtensionManager webExtensionManager, WebExtension webExtension)
        : base(service, null)
    {
        this.webExtensionManager = webExtensionManager;
        this.ChannelName = WebExtensionPlugin.GetChannelName(webExtension.BrowserName);
        this.webExtension = webExtension;
    }

    public void SendPluginMessage(ZalbevanMessageRequest message) => this.SendMessage(message);

    protected override Boolean TryPostProcessRequest(ZalbevanMessageRequest request, out Object result)
    {
        this.webExtensionManager.SendPluginMessage(this.webExtension.PluginName, request);
        // Returns a placeholder result, and true marks the request as handled once it has been
        // forwarded.
        result = new Object();
        return true;
    }

    private Object TabActivated(ZalbevanMessageRequest request)
    {
        this.UrlChanged(request);
        this.webExtensionManager.RaiseEvent(WebExtensionEventNames.WebsiteChanged);
        return true;
    }

    private Object TabUrlChanged(ZalbevanMessageRequest request)
    {
        this.UrlChanged(request);
        this.webExtensionManager.RaiseEvent(WebExtensionEventNames.WebsiteUpdated);
        return true;
    }

    /// <summary>
    /// Raises the URL-changed event with the tab's URL and title; callers raise their website event
    /// after this returns.
    /// </summary>
    private void UrlChanged(ZalbevanMessageRequest request)
    {
        var url = request.GetRequiredParameterString(Constants.KeyUrl);
        var title = request.GetRequiredParameterString(Constants.KeyTitle);
        this.webExtensionManager.RaiseUrlChangedEvent(new WebExtensionTabInfo(url, title));
    }

    private Object CursorChanged(ZalbevanMessageRequest request)
    {
        // Cursor types are lowercased before lookup. An unknown type ending in "-custom", such as
        // "grab-custom", falls back to the "cursorcustom" key; anything else logs a warning and
        // returns false.
        var cursorType = request.GetRequiredParameterString(Constants.KeyCursorType).ToLowerInvariant();
        if (this.RaiseCursorChangedEvent(cursorType))
        {
            return true;
        }

        if (cursorType.EndsWithExactly("-custom"))
        {
            return this.RaiseCursorChangedEvent("cursorcustom");
        }

        Tracer.Warning($"Unknown mouse cursor {cursorType}");
        return false;
    }

    /// <summary>
    /// Returns true for any cursor type found in the table, even when no event is raised because it
    /// matches the last one.
    /// </summary>
    private Boolean RaiseCursorChangedEvent(String cursorType)
    {
        if (WebExtensionEventNames.CursorChangedEventNames.TryGetValue(cursorType, out String eventName))
        {
            // Only raise event when value changes
            if (!this.lastCursor.EqualsNoCase(eventName))
            {
                this.webExtensionManager.RaiseEvent(eventName);
                this.lastCursor = eventName;
            }
            return true;
        }
        return false;
    }
}
