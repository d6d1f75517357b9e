/*
 * Holds a mutable rectangle as its top-left X and Y plus Width and Height. CanvasRenderQueue
 * treats X+Width-1 as the last covered column, while CanvasArea.Covers compares the exclusive
 * right edge X+Width.
 */
namespace EvteFen.CanvasDrawing
{
    using System;

    public class CanvasLocation
    {
        private Int32 _x;
        private Int32 _y;
        private Int32 _width;
        private Int32 _height;

        public Int32 X { get => this._x; set => this._x = value; }
        public Int32 Y { get => this._y; set => this._y = value; }
        public Int32 Width { get => this._width; set => this._width = value; }
        public Int32 Height { get => this._height; set => this._height = value; }

        public CanvasLocation()
        {
        }

        public CanvasLocation(Int32 x, Int32 y, Int32 width, Int32 height)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }
    }
}
