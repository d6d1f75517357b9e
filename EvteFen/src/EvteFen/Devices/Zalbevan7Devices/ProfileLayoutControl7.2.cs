/*
 * Holds one control's id and the names of its press and rotate actions, with ways to read or
 * rewrite them. ReplaceAction and ForEachAction check press first and then rotate, adding one to
 * the caller's ref count for each action changed so totals add up across many controls.
 */
using System;

namespace EvteFen.Devices.Zalbevan7Devices;

public class ProfileLayoutControl7
{
    public Int32 ControlId      { get; set; }
    public String PressAction   { get; set; }
    public String RotateAction  { get; set; }

    public ProfileLayoutControl7()
    {
    }
    
    public ProfileLayoutControl7(Int32 controlId)
    {
        this.ControlId = controlId;
    }

    public ProfileLayoutControl7(ProfileLayoutControl7 that)
    {
        this.ControlId     = that.ControlId;
        this.PressAction   = that.PressAction;
        this.RotateAction  = that.RotateAction;
    }

    /// <summary>
    /// Any action type other than Press or Rotate throws ArgumentException.
    /// </summary>
    public String GetActionName(DeviceControlActionType actionType)
    {
        return actionType switch
        {
            DeviceControlActionType.Press  => this.PressAction,
            DeviceControlActionType.Rotate => this.RotateAction,
            _                              => throw new ArgumentException($@"Expected Press or Rotate, got {actionType}", nameof(actionType))
        };
    }

    public void ReplaceAction(Func<String, Boolean> predicate, String newActionName, ref Int32 count)
    {
        // The predicate receives null when the action is unset, so it must handle null.
        if (predicate(this.PressAction))
        {
            this.PressAction = newActionName;
            count++;
        }

        if (predicate(this.RotateAction))
        {
            this.RotateAction = newActionName;
            count++;
        }
    }
    
    public void ForEachAction(ProfileLayout.ForEachActionFunc func, ref Int32 count)
    {
        // The action is replaced only when func returns true. When it returns false the action is
        // left as it was.
        if (func(this.PressAction, out var pressAction))
        {
            this.PressAction = pressAction;
            count++;
        }
        
        if (func(this.RotateAction, out var rotateAction))
        {
            this.RotateAction = rotateAction;
            count++;
        }
    }
}
