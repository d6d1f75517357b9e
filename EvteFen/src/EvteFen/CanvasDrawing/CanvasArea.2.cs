/*
 * Describes a canvas region as a shape plus a location rectangle, and tests whether one region
 * contains another using only the rectangle.
 */
namespace EvteFen.CanvasDrawing
{
    public class CanvasArea
    {
        private CanvasShape shape;

        public CanvasShape Shape
        {
            get { return this.shape; }
            set { this.shape = value; }
        }

        private CanvasLocation location;

        public CanvasLocation Location
        {
            get { return this.location; }
            set { this.location = value; }
        }

        public CanvasArea() { }

        public CanvasArea(CanvasLocation location, CanvasShape shape = CanvasShape.Rectangle)
        {
            this.Shape = shape;
            this.Location = location;
        }

        public CanvasArea(int x, int y, int width, int height, CanvasShape shape = CanvasShape.Rectangle)
        {
            this.Shape = shape;
            this.Location = new CanvasLocation(x, y, width, height);
        }

        /// <summary>
        /// Containment uses far edges computed as position plus size, so an area at (0,0) sized
        /// 10x10 covers one at (2,2) sized 8x8 but not one sized 9x9; the shape is ignored, and a
        /// null argument counts as covered.
        /// </summary>
        public bool Covers(CanvasArea that)
        {
            if (that == null)
            {
                return true;
            }

            return (this.Location.X <= that.Location.X) &&
                (this.Location.Y <= that.Location.Y) &&
                (this.Location.X + this.Location.Width >= that.Location.X + that.Location.Width) &&
                (this.Location.Y + this.Location.Height >= that.Location.Y + that.Location.Height);
        }
    }
}
