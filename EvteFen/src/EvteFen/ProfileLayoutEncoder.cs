/*
 * Encoder control that adds normal and Fn rotate actions to the press actions it inherits from
 * ProfileLayoutButton, giving it four String slots.
 */
namespace EvteFen;

using System;

public class ProfileLayoutEncoder : ProfileLayoutButton
{
    private String encoderRotateAction;
    private String encoderFnRotateAction;

    public String RotateAction
    {
        get => this.encoderRotateAction;
        set => this.encoderRotateAction = value;
    }

    public String FnRotateAction
    {
        get => this.encoderFnRotateAction;
        set => this.encoderFnRotateAction = value;
    }
}
