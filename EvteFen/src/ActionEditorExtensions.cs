/*
 * Reads the "Messages" property of an action editor state as a message list, or null when it is
 * absent.
 */
using System.Collections.Generic;
using Zalbevan;

internal static class ActionEditorExtensions
{
    public static List<ActionEditorMessage> GetMessages(this ActionEditorState actionEditorState)
    {
        if (!actionEditorState.TryGetPropertyValue("Messages", out var messagesObject))
        {
            // A missing property yields null, so callers must check for it.
            return null;
        }

        // A stored value of any other type makes this cast throw.
        return (List<ActionEditorMessage>)messagesObject;
    }
}
