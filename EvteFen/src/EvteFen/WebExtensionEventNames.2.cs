/*
 * Event names for browser-extension messages, plus a table mapping CSS cursor keywords to
 * cursor-style event names.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public static class WebExtensionEventNames
    {
        public const String TabActivated = "TabActivated";
        public const String TabUrlChanged = "TabUrlChanged";
        public const String CursorChanged = "CursorChanged";
        /// <summary>
        /// Keys match case-sensitively with the default string comparer. A keyword that is not
        /// listed, such as "move" or "grab", makes the indexer throw, so callers need TryGetValue.
        /// "nesw-resize" and "nwse-resize" both map to "NESwCursorStyleRequested".
        /// </summary>
        public static readonly Dictionary<String, String> CursorChangedEventNames
            = new Dictionary<string, string>
            {
                { "default", "DefaultCursorStyleRequested" },
                { "wait", "WaitingCursorStyleRequested" },
                { "help", "QuestionmarkCursorStyleRequested" },
                { "pointer", "HandCursorStyleRequested" },
                { "all-scroll", "AllScrollCursorStyleRequested" },
                { "context-menu", "ContextMenuCursorStyleRequested" },
                { "row-resize", "VertCursorStyleRequested" },
                { "col-resize", "HorzCursorStyleRequested" },
                { "ew-resize", "EWResizeCursorStyleRequested" },
                { "ns-resize", "NSResizeCursorStyleRequested" },
                { "nesw-resize", "NESwCursorStyleRequested" },
                { "nwse-resize", "NESwCursorStyleRequested" },
                { "text", "TextCursorStyleRequested" },
                { "vertical-text", "VerticalTextCursorStyleRequested" },
                { "crosshair", "CrossCursorStyleRequested" },
            };
    }
}
