namespace EvteFen
{
    using System;
    using System.Collections.Generic;


    /// <summary>
    /// Each constant's value equals its own name. CursorChangedEventNames maps a CSS cursor value
    /// to a plugin cursor name, and several CSS values share one name: "ew-resize", "w-resize" and
    /// "e-resize" all give "Tab_Cursor_leftRight". Keys use the default case-sensitive comparer.
    /// CSS values without an entry, such as "pointer", are absent, so look them up with TryGetValue
    /// rather than the indexer, which throws on a missing key.
    /// </summary>
    public static class WebExtensionEventNames
    {
        /// <summary>
        /// Event name for the <c>TabActivated</c> event.<br/>
        /// The event has no additional data.
        /// </summary>
        public const String TabActivated = "TabActivated";

        /// <summary>
        /// Event name for the <c>TabUrlChanged</c> event.<br/>
        /// The following data is available: <c>tabId [number]</c>, <c>pageTitle [string]</c>, and <c>pageUrl [string]</c>.
        /// </summary>
        public const String TabUrlChanged = "TabUrlChanged";

        /// <summary>
        /// Event name for the <c>CursorChanged</c> event.<br/>
        /// The following data is available: <c>tabId [number]</c>, and <c>cursor [string]</c> - which is one of the CSS <c>cursor</c> values.
        /// </summary>
        public const String CursorChanged = "CursorChanged";

        /// <summary>
        /// Event name of the navigation events (the tab's address changed): the <c>TabUrlChanged</c> event.
        /// </summary>
        public const String NavigationEvents = TabUrlChanged;

        /// <summary>
        /// Type to plugin cursor kind conversion
        /// </summary>
        public static readonly Dictionary<String, String> CursorChangedEventNames = new Dictionary<String, String>
        {
            // 3dots:
            { "cell", "Tab_Cursor_3dots" },

            // 4arrows:
            { "move", "Tab_Cursor_4arrows" },

            // open:
            { "grab", "Tab_Cursor_open" },

            // closedHand:
            { "grabbing", "Tab_Cursor_closedHand" },

            // zoomIn:
            { "zoom-in", "Tab_Cursor_zoomIn" },

            // zoomOut:
            { "zoom-out", "Tab_Cursor_zoomOut" },

            // pan:
            { "alias", "Tab_Cursor_pan" },

            // leftRight([↔] arrow) :
            { "ew-resize", "Tab_Cursor_leftRight" },
            { "w-resize", "Tab_Cursor_leftRight" },
            { "e-resize", "Tab_Cursor_leftRight" },

            // upDown([↕] arrow):
            { "n-resize", "Tab_Cursor_upDown" },
            { "ns-resize", "Tab_Cursor_upDown" },
            { "s-resize", "Tab_Cursor_upDown" },

            // upLeftDownRight([⬋] or [⬈]) :
            { "nwse-resize", "Tab_Cursor_upLeftDownRight" },
            { "se-resize", "Tab_Cursor_upLeftDownRight" },
            { "nw-resize", "Tab_Cursor_upLeftDownRight" },

            // upRightDownLeft([⬊] or [⬉]) :
            { "nesw-resize", "Tab_Cursor_upRightDownLeft" },
            { "ne-resize", "Tab_Cursor_upRightDownLeft" },
            { "sw-resize", "Tab_Cursor_upRightDownLeft" },
        };
    }
}
