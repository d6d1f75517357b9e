namespace EvteFen
{
    using System;

    /// <summary>
    /// The text action and its icon as the icon renderer names them. Their values are in no copy of
    /// the tree; they are empty, as the hidden-value stand-in answers, so no action is taken for the
    /// text action and the renderer's other sources draw every action.
    /// </summary>
    internal static class TextAction
    {
        public const String ActionName = "";

        public const String ActionSymbol = "";
    }

    internal static class SvgTextNames
    {
        public const String Primary = "";
    }
}
