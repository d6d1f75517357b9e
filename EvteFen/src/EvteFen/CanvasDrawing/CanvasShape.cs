/*
 * Names the outline of a drawn canvas area; Ellipse and Round are one value, 2.
 */
namespace EvteFen.CanvasDrawing
{
    public enum CanvasShape
    {
        None = 0,
        Rectangle = 1,
        Round = 2,
        Ellipse = Round
    }
}
