/*
 * Stores a rectangle as an integer top-left position and size, each freely settable; values are
 * kept as given, with no range checks.
 */
namespace EvteFen.CanvasDrawing
{
    public class CanvasLocation
    {
        private int x;
        private int y;
        private int width;
        private int height;

        public int X
        {
            get { return this.x; }
            set { this.x = value; }
        }

        public int Y
        {
            get { return this.y; }
            set { this.y = value; }
        }

        public int Width
        {
            get { return this.width; }
            set { this.width = value; }
        }

        public int Height
        {
            get { return this.height; }
            set { this.height = value; }
        }

        /// <summary>
        /// The parameterless constructor leaves all four values at zero.
        /// </summary>
        public CanvasLocation() : base() { }

        public CanvasLocation(int x, int y, int width, int height)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }
    }
}
