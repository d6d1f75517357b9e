/*
 * Holds a control index together with the rectangular canvas area where an animated image is drawn
 * on that control; both are fixed at construction.
 */
namespace EvteFen
{
    using System;
    using EvteFen.CanvasDrawing;

    public class AnimatedImageControl
    {
        public Int32 ControlIndex => this._controlIndex;
        public CanvasArea ControlArea => this._controlArea;

        private readonly Int32 _controlIndex;
        private readonly CanvasArea _controlArea;

        public AnimatedImageControl(Int32 controlIndex, CanvasArea controlArea)
        {
            this._controlIndex = controlIndex;
            this._controlArea = controlArea;
        }
    }
}
