/*
 * Names a fixed file in the temp directory used to copy and paste profile actions, defines the
 * keys used in its content, and parses operation names.
 */
using System;
using System.IO;
using Zalbevan;
using EvteFen;

internal static class ProfileClipboardFile
{
    public const String TimestampKey = "timestamp";
    public const String OperationKey = "operation";
    public const String GroupNameKey = "groupName";
    public const String ProfileInfoKey = "profileInfo";
    public const String ProfileActionsKey = "profileActions";

    public static String GetPath()
    {
        return Path.Combine(Helpers.GetZalbevanTempDirectory(), "ProfileActionCopyPaste.jsonish");
    }

    public static void Delete()
    {
        IoHelpers.DeleteFile(GetPath());
    }

    public static Boolean TryParseOperationName(String operationName, out ProfileActionCopyPasteOperation operation)
    {
        // Parsing ignores case. Any enum value other than Copy or Paste is rejected even when it
        // parses.
        return Enum.TryParse(operationName, ignoreCase: true, out operation) &&
            (operation == ProfileActionCopyPasteOperation.Copy || operation == ProfileActionCopyPasteOperation.Paste);
    }
}
