/*
 * Pairs a control index with the canvas rectangle where an animated image is drawn for that
 * control; both are fixed at construction.
 */
namespace EvteFen
{
    using EvteFen.CanvasDrawing;

    public class AnimatedImageControl
    {
        private readonly int _targetControlIndex;

        /// <summary>
        /// AnimatedImage builds this area from the control's x and y and the frames' width and
        /// height.
        /// </summary>
        private readonly CanvasArea _targetControlArea;

        public int ControlIndex => this._targetControlIndex;

        public CanvasArea ControlArea => this._targetControlArea;

        public AnimatedImageControl(int controlIndex, CanvasArea controlArea)
        {
            this._targetControlIndex = controlIndex;
            this._targetControlArea = controlArea;
		}
    }
}
