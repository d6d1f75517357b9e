/*
 * Runs Conway's Game of Life on a 15 by 15 grid and draws each generation to the rectangular
 * display. SaveScreen clears the device, seeds the grid and starts a 100 ms timer, then blocks on
 * the cancellation token until the base class cancels it. Each tick runs UpdateDisplay on a timer
 * thread, which renders the current generation, advances it and restarts the timer. The _running
 * flag and _timerLock together keep a tick that ends after cancellation from starting the timer
 * again.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    using System;
    using System.Threading;
    using System.Timers;

    public class GameOfLifeScreenSaver : ScreenSaver
    {
        private readonly System.Timers.Timer _timer;
        private readonly GameOfLifeGrid _gameOfLifeGrid;
        /// <summary>
        /// Guards _running together with timer Start and Stop, so UpdateDisplay's
        /// check-then-restart cannot interleave with the stop at the end of SaveScreen.
        /// </summary>
        private readonly object _timerLock = new object();
        private bool _running;

        public GameOfLifeScreenSaver()
            : base()
        {
            this._timer = new System.Timers.Timer(100);
            this._timer.Elapsed += (sender, e) => this.UpdateDisplay();
            this._gameOfLifeGrid = new GameOfLifeGrid(15, 15);
        }

        public override string GetDisplayName() => "Game of Life";

        protected override void SaveScreen(CancellationToken cancellationToken)
        {
            this.Device.ClearDevice();

            this._gameOfLifeGrid.Reset();

            lock (this._timerLock)
            {
                this._running = true;
                this._timer.Start();
            }
            // Blocks this worker thread until the base class cancels the token; drawing meanwhile
            // happens on timer threads.
            cancellationToken.WaitHandle.WaitOne();
            lock (this._timerLock)
            {
                this._running = false;
                this._timer.Stop();
            }
        }

        private void UpdateDisplay()
        {
            // Stopping first means a slow draw or advance cannot let the next Elapsed event run
            // concurrently on the shared grid.
            this._timer.Stop();

            using (var bitmapImage = this._gameOfLifeGrid.GetImage())
            {
                this.Device.DrawRectangularDisplay(bitmapImage);
            }

            this._gameOfLifeGrid.Advance();

            // Restarts only while SaveScreen has not cleared _running; without the lock a tick
            // could restart the timer just after SaveScreen stopped it.
            lock (this._timerLock)
            {
                if (this._running)
                {
                    this._timer.Start();
                }
            }
        }

        /// <summary>
        /// Holds two same-sized arrays of 0 and 1 cells: _cells is the current generation and
        /// _cellsNext is scratch space for building the next one.
        /// </summary>
        private class GameOfLifeGrid
        {
            private readonly double _rate;
            private readonly Random Random;
            private readonly BitmapBuilder _bitmapBuilder;
            private readonly BitmapColor _color;
            private readonly int _height;
            private readonly int _width;
            private readonly int[,] _cells;
            private readonly int[,] _cellsNext;

            public GameOfLifeGrid(int height, int width, double rate = 0.1)
            {
                this.Random = new Random(Guid.NewGuid().GetHashCode());
                this._bitmapBuilder = new BitmapBuilder(240, 240);
                this._color = new BitmapColor(0xFFFFFFFF);
                this._height = height;
                this._width = width;
                this._cells = new int[height, width];
                this._cellsNext = new int[height, width];
                this._rate = rate;
            }

            public void Reset()
            {
                for (var i = 0; i < this._height; i++)
                {
                    for (var j = 0; j < this._width; j++)
                    {
                        // Each cell is live with probability _rate; with the default 0.1 about 22
                        // of the 225 cells start alive.
                        this._cells[i, j] = this.Random.NextDouble() < this._rate ? 1 : 0;
                    }
                }
            }

            public void Advance()
            {
                for (var i = 0; i < this._height; i++)
                {
                    for (var j = 0; j < this._width; j++)
                    {
                        // Neighbour indices wrap around the edges, so the grid is a torus: for i =
                        // 0 with a height of 15, i_l is 14 and i_r is 1.
                        var i_l = i > 0 ? i - 1 : this._height - 1;
                        var i_r = i < (this._height - 1) ? i + 1 : 0;
                        var j_l = j > 0 ? j - 1 : this._width - 1;
                        var j_r = j < (this._width - 1) ? j + 1 : 0;

                        var live_neighbours = this._cells[i_l, j_l]
                                            + this._cells[i, j_l]
                                            + this._cells[i_r, j_l]
                                            + this._cells[i_l, j]
                                            + this._cells[i_r, j]
                                            + this._cells[i_l, j_r]
                                            + this._cells[i, j_r]
                                            + this._cells[i_r, j_r];

                        // A dead cell with exactly 3 live neighbours is born, a live cell with 2
                        // or 3 survives, and every other cell ends up dead.
                        var alive = (this._cells[i, j] == 1) switch
                        {
                            false when live_neighbours == 3 => true,
                            true when live_neighbours == 2 => true,
                            true when live_neighbours == 3  => true,
                            _ => false
                        };

                        // Writing to _cellsNext keeps every neighbour count in this pass based on
                        // the previous generation; the copy below then makes it current.
                        this._cellsNext[i, j] = alive ? 1 : 0;
                    }
                }

                for (var i = 0; i < this._height; i++)
                {
                    for (var j = 0; j < this._width; j++)
                    {
                        this._cells[i, j] = this._cellsNext[i, j];
                    }
                }
            }

            public BitmapImage GetImage()
            {
                this._bitmapBuilder.Clear(BitmapColor.Black);

                var x = 0;
                var y = 0;

                // The row index steps the first coordinate and the column index the second, each
                // by 19 pixels, so live cells become 18-pixel squares with a 1-pixel gap; cell (2,
                // 3) starts at (38, 57).
                for (; x < this._height; x += 1)
                {
                    var top = 0;
                    for (var i = 0; i < this._width; i += 1)
                    {
                        if (this._cells[x, i] > 0)
                        {
                            this._bitmapBuilder.FillRectangle(y, top, 18, 18, this._color);
                        }

                        top += 19;
                    }
                    y += 19;
                }

                return this._bitmapBuilder.ToImage();
            }
        }
    }
}
