/*
 * Describes a canvas region as a shape and a CanvasLocation rectangle, and tests whether one
 * region encloses another using the rectangle alone, whatever the shape.
 */
namespace EvteFen.CanvasDrawing
{
    using System;

    public class CanvasArea
    {
        private CanvasShape _shape;
        private CanvasLocation _location;

        public CanvasShape Shape { get => this._shape; set => this._shape = value; }
        public CanvasLocation Location { get => this._location; set => this._location = value; }

        public CanvasArea()
        {
        }

        public CanvasArea(CanvasLocation location, CanvasShape shape = CanvasShape.Rectangle)
        {
            this.Shape = shape;
            this.Location = location;
        }

        public CanvasArea(Int32 x, Int32 y, Int32 width, Int32 height, CanvasShape shape = CanvasShape.Rectangle)
        {
            this.Shape = shape;
            this.Location = new CanvasLocation(x, y, width, height);
        }

        /// <summary>
        /// Edges compare inclusively: (0,0,10,10) covers (2,2,8,8) because 2+8 = 10 is not beyond
        /// 0+10, but it does not cover (2,2,9,8) because 11 &gt; 10. A null argument gives false.
        /// </summary>
        public Boolean Covers(CanvasArea that)
        {
            if (that == null)
            {
                return false;
            }

            var coversLeftAndTop = this.Location.X <= that.Location.X && this.Location.Y <= that.Location.Y;
            var coversWidthAndHeight = this.Location.X + this.Location.Width >= that.Location.X + that.Location.Width
                                    && this.Location.Y + this.Location.Height >= that.Location.Y + that.Location.Height;
            return coversLeftAndTop && coversWidthAndHeight;
        }
    }
}
