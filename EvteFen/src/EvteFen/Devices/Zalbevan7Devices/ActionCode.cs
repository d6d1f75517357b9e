namespace EvteFen.Devices.Zalbevan7Devices
{
    /// <summary>
    /// The first character of an adjustment-as-command folder's action parameter: what its key
    /// does. The touch consoles' folder (ProfileState20AdjustmentAsCommand) writes the same
    /// characters.
    /// </summary>
    public enum ActionCode : ushort
    {
        DoAction = ':',
        ShowActionName = '@',
        SelectPrevAction = '<',
        SelectNextAction = '>',
        ResetAction = '}',
        ExitNavigation = ']',
        AddAdjustment = 'b',
        RemoveAdjustment = 'c',
        AddAdjustmentSetActionImage = 'd',
    }
}
