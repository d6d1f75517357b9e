/*
 * A mutable record of one control's press and rotate action names, with helpers that read or
 * rewrite both slots.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;

 public class ProfileLayoutControl7
 {
     public Int32 ControlId { get; set; }

     public String PressAction { get; set; }

     public String RotateAction { get; set; }

     public ProfileLayoutControl7()
     {
     }

     public ProfileLayoutControl7(Int32 controlId) => this.ControlId = controlId;

     /// <summary>
     /// Copies the id and both action names, so later changes to the copy leave the source control
     /// unchanged.
     /// </summary>
     public ProfileLayoutControl7(ProfileLayoutControl7 that)
     {
         this.ControlId = that.ControlId;
         this.PressAction = that.PressAction;
         this.RotateAction = that.RotateAction;
     }

     public String GetActionName(DeviceControlActionType actionType)
     {
         switch (actionType)
         {
             default:
                 // Any action type other than Press or Rotate is rejected.
                 throw new ArgumentException($"Invalid action type: {actionType}", "deviceControlActionType");
             case DeviceControlActionType.Press:
                 return this.PressAction;
             case DeviceControlActionType.Rotate:
                 return this.RotateAction;
         }
     }

     /// <summary>
     /// The predicate is also called with a null action, and count goes up by 0, 1 or 2 per
     /// control, once for each slot replaced.
     /// </summary>
     public void ReplaceAction(Func<String, Boolean> predicate, String newActionName, ref Int32 count)
     {
         if (predicate.Invoke(PressAction))
         {
             PressAction = newActionName;
             count++;
         }
         if (predicate.Invoke(RotateAction))
         {
             RotateAction = newActionName;
             count++;
         }
     }

     /// <summary>
     /// func decides for each slot whether to rewrite it, and supplies the new name through its out
     /// value; count goes up only for rewritten slots.
     /// </summary>
     public void ForEachAction(ProfileLayout.ForEachActionFunc func, ref Int32 count)
     {
         if (func.Invoke(PressAction, out var actionName))
         {
             PressAction = actionName;
             count++;
         }
         if (func.Invoke(RotateAction, out actionName))
         {
             RotateAction = actionName;
             count++;
         }
     }
 }
