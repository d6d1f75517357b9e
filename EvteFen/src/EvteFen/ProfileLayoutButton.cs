/*
 * Button control with a normal and an Fn press action, both kept as String properties that the
 * reflection lookups in ProfileLayoutControl find.
 */
namespace EvteFen;

using System;

public class ProfileLayoutButton : ProfileLayoutControl
{
    private String buttonPressAction;
    private String buttonFnPressAction;

    public String PressAction
    {
        get => this.buttonPressAction;
        set => this.buttonPressAction = value;
    }

    public String FnPressAction
    {
        get => this.buttonFnPressAction;
        set => this.buttonFnPressAction = value;
    }
}
