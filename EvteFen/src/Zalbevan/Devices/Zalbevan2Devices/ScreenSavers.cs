/*
 * Screen savers for a Zalbevan2 device that animate its rectangular display, its optional round
 * display and its RGB LEDs. ScreenSaverDevice wraps the device with drawing and LED calls. The
 * abstract ScreenSaver runs SaveScreen on a long-running task, which cancellation from Stop or
 * Dispose ends. Each concrete saver's SaveScreen starts System.Timers timers, blocks on the
 * token's wait handle, and stops the timers once it is signalled. Between start and stop, the
 * timer callbacks do all the drawing through the shared Device and CancellationToken members.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalbevan.Devices.Zalbevan2Devices
{
    using System.Timers;

    using EvteFen;
    using EvteFen.Devices.Zalbevan2Devices;

    /// <summary>
    /// Pairs the identifier used for a saver with the text shown for it.
    /// </summary>
    public class ScreenSaverInfo
    {
        public string Name { get; }
        public string DisplayName { get; }

        public ScreenSaverInfo(String name, String displayName)
        {
            this.Name = name;
            this.DisplayName = displayName;
        }
    }

    /// <summary>
    /// Adapts a Zalbevan2Device to the drawing and LED operations the savers use; it keeps no state
    /// beyond the device and its state object.
    /// </summary>
    public class ScreenSaverDevice
    {
        private readonly Zalbevan2Device Device;

        private readonly DeviceState DeviceState;

        public ScreenSaverDevice(Zalbevan2Device device, DeviceState deviceState)
        {
            this.Device = device;
            this.DeviceState = deviceState;
        }

        public void ClearDevice() =>
            this.Device.ClearDevice();

        /// <summary>
        /// The Display control code is cast to a display type to select the rectangular display;
        /// the final false is passed unchanged to DrawDisplay.
        /// </summary>
        public void DrawRectangularDisplay(BitmapImage bitmapImage) =>
            this.Device.DrawDisplay((Zalbevan2DeviceDisplayType)Zalbevan2DeviceControlCode.Display,
                                    bitmapImage,
                                    false);

        /// <summary>
        /// The round display exists exactly when the device reports a wheel.
        /// </summary>
        public bool HasRoundDisplay => this.Device.HasWheel;

        /// <summary>
        /// Does nothing on a device without a wheel, so callers need not check HasRoundDisplay
        /// first.
        /// </summary>
        public void DrawRoundDisplay(BitmapImage bitmapImage)
        {
            if (this.HasRoundDisplay)
            {
                this.Device.DrawDisplay((Zalbevan2DeviceDisplayType)Zalbevan2DeviceControlCode.DisplayWheel,
                                        bitmapImage,
                                        false);
            }
        }

        /// <summary>
        /// The count is the inclusive range of the RGB sender; First 0 and Last 9 give 10 LEDs.
        /// </summary>
        public int GetLedCount()
        {
            var rgbSender = this.Device.CreateRgbSender();
            return rgbSender.Last - rgbSender.First + 1;
        }

        /// <summary>
        /// LED indexes are offsets from the G1 control code, so index 0 addresses G1 and index 2
        /// addresses the code two past it.
        /// </summary>
        public void SetLedColor(int ledIndex, uint rgbColor) =>
            this.Device.SetRgb((Zalbevan2DeviceControlCode)((int)Zalbevan2DeviceControlCode.G1 + ledIndex), rgbColor);

        /// <summary>
        /// Same mapping as the packed overload, with the channels given separately.
        /// </summary>
        public void SetLedColor(int ledIndex, byte r, byte g, byte b) =>
            this.Device.SetRgb((Zalbevan2DeviceControlCode)((int)Zalbevan2DeviceControlCode.G1 + ledIndex), r, g, b);
    }

    /// <summary>
    /// Base for all savers: owns the cancellation source and the task that runs the derived
    /// SaveScreen.
    /// </summary>
    public abstract class ScreenSaver : IDisposable
    {
        /// <summary>
        /// Runs on the saver task and should block until the token is cancelled, because the task's
        /// completion is what Stop and Dispose wait for.
        /// </summary>
        protected abstract void SaveScreen(CancellationToken cancellationToken);

        private CancellationTokenSource CancellationTokenSource;

        private Task saverTask;

        private bool Disposed = false;

        public abstract String GetDisplayName();

        /// <summary>
        /// The full runtime type name, so each saver class yields a distinct name.
        /// </summary>
        public String Name => this.GetType().FullName;

        /// <summary>
        /// Creates a fresh cancellation source on each call and copies its token into the
        /// CancellationToken property, which timer callbacks poll after SaveScreen has started.
        /// </summary>
        public virtual bool Start()
        {
            Tracer.Trace("ScreenSaver.Start");

            this.CancellationTokenSource = new CancellationTokenSource();

            this.CancellationToken = this.CancellationTokenSource.Token;

            // LongRunning is requested because SaveScreen blocks for the whole run.
            this.saverTask = Helpers.StartNewTask(this.DoSaveScreen,
                                                  this.CancellationToken,
                                                  TaskCreationOptions.LongRunning);

            Tracer.Trace("ScreenSaver.Start: Screen saver task started.");

            return true;
        }

        /// <summary>
        /// Expects a preceding Start, since the cancellation source it cancels is created only
        /// there; returns true only if the task ends within one second.
        /// </summary>
        public virtual bool Stop()
        {
            var result = default(bool);
            try
            {
                Tracer.Trace("ScreenSaver.Stop");

                this.CancellationTokenSource.Cancel();

                // Waits at most 1000 ms; a task still running after that is left alone and
                // reported as an error.
                if (this.saverTask.Wait(1000))
                {
                    Tracer.Trace("ScreenSaver.Stop: Screen saver task cancelled.");

                    result = true;
                }
                else
                {
                    Tracer.Error("ScreenSaver.Stop: Screen saver task did not stop in time.");
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "ScreenSaver error stopping saver task");
            }
            finally
            {
                // The source is disposed and cleared whether or not the task stopped, so a later
                // Start begins with a new one.
                this.CancellationTokenSource.Dispose();
                this.CancellationTokenSource = null;
            }

            return result;
        }

        /// <summary>
        /// Catches everything so an exception from a saver is traced instead of faulting the task.
        /// </summary>
        private void DoSaveScreen()
        {
            try
            {
                this.SaveScreen(this.CancellationTokenSource.Token);
            }
            catch (Exception exception)
            {
                Tracer.Trace("DoSaveScreen error", exception);
            }
        }

        /// <summary>
        /// Hook for derived savers to free their own resources; the public Dispose calls it with
        /// true after the task and source are released.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
        }

        /// <summary>
        /// The Disposed flag makes repeated calls no-ops.
        /// </summary>
        public void Dispose()
        {
            if (!this.Disposed)
            {
                this.CancellationTokenSource?.Cancel();

                // WaitAny returns 0 only when the task finished within one second, and only then
                // is the task disposed; otherwise the reference is just dropped.
                if (this.saverTask != null && Task.WaitAny(new[] { this.saverTask }, 1000) == 0)
                {
                    this.saverTask.Dispose();
                }
                this.saverTask = null;

                this.CancellationTokenSource?.Dispose();
                this.CancellationTokenSource = null;

                this.Dispose(true);

                this.Disposed = true;
            }
        }

        protected ScreenSaverDevice Device { get; private set; }

        protected CancellationToken CancellationToken { get; private set; }
    }

    /// <summary>
    /// Implements the Game Of Life display algorithm by John H. Conway.
    ///
    /// Game Of Life rules:
    ///
    /// Alive
    /// ––––––
    /// 2 or 3 neighbours --> live cell survives
    /// < 2 neighbours --> dies because of under-population
    /// > 3 neighbours --> dies because of overcrowding
    ///
    /// Dead
    /// –––––
    /// 3 neighbours --> new cell born
    /// All others --> nothing happens, cell stays dead
    /// </summary>
    public class GameOfLifeScreenSaver : ScreenSaver
    {
        /// <summary>
        /// Drives the animation; each tick draws the current generation and then advances it.
        /// </summary>
        private readonly System.Timers.Timer Timer;

        private readonly GameOfLifeBoard Grid;

        public GameOfLifeScreenSaver()
        {
            // One tick every 250 ms.
            this.Timer = new System.Timers.Timer(250);
            this.Timer.Elapsed += (a, b) => this.UpdateDisplay();

            // The board is 76 by 76 cells.
            this.Grid = new GameOfLifeBoard(19 * 4, 19 * 4);
        }

        public override String GetDisplayName() => "Game Of Life";

        /// <summary>
        /// Seeds a new random board on every run, then lets the timer animate until cancellation.
        /// </summary>
        protected override void SaveScreen(CancellationToken cancellationToken)
        {
            this.Device.ClearDevice();

            this.Grid.Reset();

            this.Timer.Start();

            cancellationToken.WaitHandle.WaitOne();

            this.Timer.Stop();
        }

        private void UpdateDisplay()
        {
            // Stopping the timer first keeps ticks from overlapping while a frame is drawn and the
            // grid advances.
            this.Timer.Stop();

            using (var bitmap = this.Grid.GetImage())
            {
                this.Device.DrawRectangularDisplay(bitmap);
            }

            // The frame just drawn is the generation before this advance, so the first frame shows
            // the seeded board.
            this.Grid.Advance();

            // Restarts only while the saver is running; once cancelled, this callback ends the
            // chain of ticks.
            if (!this.CancellationToken.IsCancellationRequested)
            {
                this.Timer.Start();
            }
        }

        /// <summary>
        /// Holds the cells as 0 or 1 in two equal arrays: GridA is the current generation and GridB
        /// is scratch space for the next.
        /// </summary>
        private class GameOfLifeBoard
        {
            /// <summary>
            /// Chance that a cell starts alive on Reset; the default 0.1 makes about one cell in
            /// ten live.
            /// </summary>
            private readonly double LiveProbability;

            /// <summary>
            /// Seeded from a new Guid's hash, so each board starts from a different pattern.
            /// </summary>
            private readonly Random RN;

            /// <summary>
            /// Bitmap builder to build used for drawing grid.
            /// </summary>
            private readonly BitmapBuilder BitmapBuilder;

            //This is the bitmap color of live cells

            private readonly BitmapColor Color;

            private readonly Int32 GridWidth, GridHeight;

            /// <summary>
            /// The grid holding live/dead cells
            /// </summary>
            private readonly Int32[,] GridA, GridB;

            public GameOfLifeBoard(Int32 width, Int32 height, double probabilityToBeLive = 0.1)
            {
                var guid = Guid.NewGuid();
                this.RN = new Random(guid.GetHashCode());
                // The bitmap is fixed at 76 by 76 pixels, independent of the grid size passed in.
                this.BitmapBuilder = new BitmapBuilder(76, 76);
                this.Color = new BitmapColor(0xFFFFFF);

                this.GridWidth = width;
                this.GridHeight = height;
                this.LiveProbability = probabilityToBeLive;

                this.GridA = new Int32[width, height];
                this.GridB = new Int32[width, height];
            }

            /// <summary>
            /// Fills only GridA, because Advance rewrites every GridB cell before reading it.
            /// </summary>
            public void Reset()
            {
                for (var i = 0; i < GridWidth; i++)
                {
                    for (var j = 0; j < GridHeight; j++)
                    {
                        this.GridA[i, j] = RN.NextDouble() < LiveProbability ? 1 : 0;
                    }
                }
            }

            //Advance forward one generation
            public void Advance()
            {
                Int32 i, nx, px, j, ny, py, c;
                Boolean result;

                for (i = 0; i < GridWidth; i++)
                {
                    for (j = 0; j < GridHeight; j++)
                    {
                        // Neighbours wrap around the edges, so the board behaves as a torus: for i
                        // = 0 the left neighbour px is GridWidth - 1, and for the last column the
                        // right neighbour nx is 0.
                        px = (i > 0) ? i - 1 : GridWidth - 1;
                        nx = (i < GridWidth - 1) ? i + 1 : 0;
                        py = (j > 0) ? j - 1 : GridHeight - 1;
                        ny = (j < GridHeight - 1) ? j + 1 : 0;

                        // Sums the eight surrounding cells; because cells hold only 0 or 1, c is
                        // the count of live neighbours, from 0 to 8.
                        c = GridA[px, py] + GridA[i, py] + GridA[nx, py] + GridA[px, j] + GridA[nx, j] + GridA[px, ny] + GridA[i, ny] + GridA[nx, ny];

                        // A live cell survives with c equal to 2 or 3, and a dead cell becomes
                        // alive only with c equal to 3.
                        result = ((1 == GridA[i, j]) ? ((c == 2) ? true : (c == 3) ? true : false) : (c == 3) ? true : false);

                        // Results go to GridB so cells later in the scan still see the unchanged
                        // current generation when counting neighbours.
                        GridB[i, j] = ((uint)((result == true) ? 1 : 0) > 0 ? 1 : 0);
                    }
                }
                // Copying back makes the new generation current for the next Advance and GetImage.
                for (i = 0; i < GridWidth; i++)
                {
                    for (j = 0; j < GridHeight; j++)
                    {
                        GridA[i, j] = GridB[i, j];
                    }
                }
            }

            //Get the image of the current state of cells
            public BitmapImage GetImage()
            {
                // x and j are the pixel offsets of the current cell; each cell step adds 19
                // pixels.
                var x = 0;
                var i = 0;
                var j = 0;

                this.BitmapBuilder.Clear(BitmapColor.Black);

                //Loop through the grid to redraw

                for (; i < GridWidth; i++)
                {
                    j = 0;
                    // Cell (i, k) is drawn at pixel (19 * i, 19 * k) as an 18-pixel square,
                    // leaving a 1-pixel black gap; cell 3 starts at 57 and its square ends at 74.
                    for (var k = 0; k < GridHeight; k++)
                    {
                        if (GridA[i, k] > 0)
                        {
                            //if alive filling cell with block color
                            BitmapBuilder.FillRectangle(x, j, 18, 18, this.Color);
                        }
                        j += 19;
                    }
                    x += 19;
                }
                return this.BitmapBuilder.ToImage();
            }
        }
    }

    /// <summary>
    /// Builds the images of a 3D starfield animation.
    /// </summary>
    public class StarfieldBuilder
    {
        /// <summary>
        /// The star.
        /// </summary>
        private class Star
        {
            /// <summary>
            /// Gets or sets the x co-ordinate.
            /// </summary>
            public float PosX { get; set; }

            /// <summary>
            /// Gets or sets the y co-ordinate.
            /// </summary>
            public float PosY { get; set; }

            /// <summary>
            /// Gets or sets the z co-ordinate.
            /// </summary>
            public float Depth { get; set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="Star"/> class.
            /// </summary>
            /// <param name="x">X co-ordinate.</param>
            /// <param name="y">Y co-ordinate.</param>
            /// <param name="z">Z co-ordinate.</param>
            public Star(float x, float y, float z)
            {
                this.PosX = x;
                this.PosY = y;
                this.Depth = z;
            }
        }

        /// <summary>
        /// The builder used for rendering bitmap.
        /// </summary>
        private readonly BitmapBuilder _builder;

        /// <summary>
        /// The collection of stars.
        /// </summary>
        private readonly Star[] _stars = new Star[25];

        /// <summary>
        /// The random number generator used for generating star positions.
        /// </summary>
        private readonly Random _random = new Random();

        /// <summary>
        /// The default star speed.
        /// </summary>
        private const Int32 DEFAULT_STAR_SPEED = 1000;

        /// <summary>
        /// The default star max distance.
        /// </summary>
        private const Int32 DEFAULT_STAR_MAX_DISTANCE = 2000;

        /// <summary>
        /// Default number of stars
        /// </summary>
        private const Int32 DEFAULT_STAR_COUNT = 25;

        /// <summary>
        /// Initializes a new instance of the <see cref="StarfieldBuilder"/> class.
        /// </summary>
        /// <param name="width">Target image width.</param>
        /// <param name="height">Target image height.</param>
        public StarfieldBuilder(Int32 width, Int32 height)
        {
            // Every frame is drawn into this single builder, so GetNextImage serializes its use
            // with a lock.
            this._builder = new BitmapBuilder(width, height);

            // Stars start with x and y in -128 to 127 and depth in 0 to 1999.
            for (var i = 0; i < _stars.Length; i++)
            {
                _stars[i] = new Star(
                    this._random.Next(-128, 128),
                    this._random.Next(-128, 128),
                    this._random.Next(0, DEFAULT_STAR_MAX_DISTANCE));
            }
        }

        /// <summary>
        /// Gets the next image in the star animation.
        /// </summary>
        /// <returns>Bitmap image.</returns>
        public BitmapImage GetNextImage()
        {
            // Moving before drawing keeps Depth at least 1 whenever DrawStar divides by it, even
            // for a star that started at depth 0.
            void UpdateStar(Star star, Int32 speed)
            {
                // Move the star back one frame.
                star.Depth -= speed;

                // When the star is out of the screen place it back in
                if (star.Depth < 1)
                {
                    star.PosX = this._random.Next(-128, 128);
                    star.PosY = this._random.Next(-128, 128);
                    // Respawned stars re-enter at depth 1000, where their scale in DrawStar is 0.
                    star.Depth = 1000;
                }
            }

            void DrawStar(Star star)
            {
                // Nearer stars draw larger and farther from the centre: PosX 64 at Depth 500
                // projects to 2000 * 64 / 500 = 256 with scale 0.5, and at Depth 250 to 512 with
                // scale 0.75.
                var scale = (1000 - star.Depth) / 1000.0f;

                // Find screen positions
                var sX = 2000 * star.PosX / star.Depth;

                var sY = 2000 * star.PosY / star.Depth;

                // The projected offset is applied on top of the centre translation set before the
                // loop or by the previous star's reset.
                _builder.Translate(sX, sY);

                _builder.Translate(30, 30);
                _builder.Scale(scale, scale);
                _builder.FillCircle(5, 5, 40, BitmapColor.White);

                // Clears this star's transforms so they do not stack onto the next star's, and
                // sets the center translation again for it.
                _builder.ResetMatrix();
                _builder.TranslateToCenter();
            }

            // Display timer ticks can run concurrently, so the lock keeps two frames from being
            // drawn into the builder at once.
            lock (_builder)
            {
                // Clear builder
                _builder.Clear(BitmapColor.Black);

                // Places the origin at the image centre so the projected positions spread out from
                // the middle.
                _builder.TranslateToCenter();

                for (var i = 0; i < _stars.Length; i++)
                {
                    var star = _stars[i];

                    if (star == null)
                    {
                        continue;
                    }

                    // Each frame moves a star 1000 / 15 = 66 depth units, using integer division.
                    UpdateStar(star, DEFAULT_STAR_SPEED / 15);
                    DrawStar(star);
                }

                return _builder.ToImage();
            }
        }
    }

    public class StarfieldScreenSaver : ScreenSaver
    {
        /// <summary>
        /// Draws both displays every 125 ms; unlike the LED timer it is not paused in its callback.
        /// </summary>
        private readonly System.Timers.Timer Timer;

        private readonly System.Random Random = new System.Random();

        private StarfieldBuilder DisplayBuilder;

        /// <summary>
        /// Built only when the device has a round display; UpdateDisplays skips the round display
        /// while it is null.
        /// </summary>
        private StarfieldBuilder DisplayBuilder2;

        /// <summary>
        /// Runs the LED fade every 200 ms.
        /// </summary>
        private readonly System.Timers.Timer Timer2;

        private Int32 LedCount;

        private Int32 LedIndex;

        /// <summary>
        /// Position in the current LED's fade: values 1 to StepMax brighten it, and the next value
        /// turns it off and moves to another LED.
        /// </summary>
        private Int32 Step;

        private const Int32 StepMax = 20;

        public StarfieldScreenSaver()
        {
            this.Timer = new System.Timers.Timer(125);
            this.Timer.Elapsed += (a, b) => this.UpdateDisplays();

            this.Timer2 = new System.Timers.Timer(200);
            this.Timer2.Elapsed += (a, b) => this.UpdateLed();
        }

        public override String GetDisplayName() => "Starfield";

        /// <summary>
        /// The builders are created before the timers start so the first tick finds them.
        /// </summary>
        protected override void SaveScreen(CancellationToken cancellationToken)
        {
            this.Device.ClearDevice();

            this.DisplayBuilder = new StarfieldBuilder(76, 76);

            if (this.Device.HasRoundDisplay)
            {
                this.DisplayBuilder2 = new StarfieldBuilder(240, 240);
            }

            this.LedIndex = this.GetRandomLedIndex();

            this.Timer.Start();

            // LedCount bounds GetRandomLedIndex for every later pick in UpdateLed.
            this.LedCount = this.Device.GetLedCount();
            this.Step = 0;

            this.Timer2.Start();

            // Blocks the saver task until cancellation; all animation happens in the timer
            // callbacks meanwhile.
            cancellationToken.WaitHandle.WaitOne();

            this.Timer2.Stop();

            this.Timer.Stop();
        }

        private void UpdateDisplays()
        {
            using (var image = this.DisplayBuilder.GetNextImage())
            {
                this.Device.DrawRectangularDisplay(image);
            }

            if (this.DisplayBuilder2 != null)
            {
                using (var image2 = this.DisplayBuilder2.GetNextImage())
                {
                    this.Device.DrawRoundDisplay(image2);
                }
            }
        }

        /// <summary>
        /// Fades one LED up in grey: at Step 10 the value is 255 * 10 / 20 = 127, and at Step 20 it
        /// is full white; one cycle takes 21 ticks, about 4.2 seconds.
        /// </summary>
        private void UpdateLed()
        {
            // Paused while working so LED updates never overlap, and restarted at the end unless
            // cancelled.
            this.Timer2.Stop();

            this.Step += 1;

            if (this.Step >= 0)
            {
                if (this.Step <= StepMax)
                {
                    // Set LED color
                    var v = (byte)(0xFF * this.Step / StepMax);
                    this.Device.SetLedColor(this.LedIndex, v, v, v);
                }
                else
                {
                    // Reset
                    this.Device.SetLedColor(this.LedIndex, 0x000000);

                    // Get new random led
                    do
                    {
                        // Draws again until the index differs, so the same LED never lights twice
                        // in a row.
                        var index = this.GetRandomLedIndex();
                        if (this.LedIndex != index)
                        {
                            this.LedIndex = index;
                            break;
                        }

                    } while (true);

                    // Step 0 leaves the new LED dark for this tick; it starts brightening on the
                    // next one.
                    this.Step = 0;
                }
            }

            if (!this.CancellationToken.IsCancellationRequested)
            {
                this.Timer2.Start();
            }
        }

        /// <summary>
        /// Returns an index from 0 up to LedCount - 1.
        /// </summary>
        private Int32 GetRandomLedIndex() => this.Random.Next(0, this.LedCount);

        /// <summary>
        /// Releases both timers when the base Dispose calls in with true.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                this.Timer?.Dispose();
                this.Timer2?.Dispose();
            }
        }
    }

    public class LedRainbowScreenSaver : ScreenSaver
    {
        private readonly System.Timers.Timer Timer;

        /// <summary>
        /// One colour per LED position; its length caps how many LEDs the animation uses.
        /// </summary>
        private readonly UInt32[] RAINBOW_COLORS = new UInt32[] {
                0xFF0000, 0xFF1600, 0xFF2B00, 0xFF4000, 0xFF5500, 0xFF6A00, 0xFF8000, 0xFF9500, 0xFFAA00,
                0xFFBF00, 0xFFD500, 0xFFEA00, 0xFFFF00, 0xD5FF00, 0xAAFF00, 0x80FF00, 0x55FF00, 0x2AFF00,
                0x00FF00, 0x00FF2A, 0x00FF55, 0x00FF80, 0x00FFAA, 0x00FFD5, 0x00FFFF, 0x00D5FF, 0x00AAFF,
                0x0080FF, 0x0055FF, 0x002AFF, 0x0000FF, 0x2A00FF, 0x5500FF, 0x8000FF, 0xAA00FF, 0xD500FF,
                0xFF00FF, 0xFF00D5, 0xFF00AA, 0xFF0080, 0xFF0055, 0xFF002A };

        /// <summary>
        /// Working colours for each animated LED, written in full to the device on every tick.
        /// </summary>
        private UInt32[] LedColors;

        /// <summary>
        /// Position of the moving light; -1 means the next tick starts its run from LED 0.
        /// </summary>
        private Int32 StartLedIndex;

        /// <summary>
        /// Highest LED still to be filled in the current pass; the moving light stops there, and
        /// each finished pass lowers it by one.
        /// </summary>
        private Int32 FinishLedIndex;

        public LedRainbowScreenSaver()
        {
            this.Timer = new System.Timers.Timer(100);
        }

        public override String GetDisplayName() =>
            "LED rainbow";

        protected override void SaveScreen(CancellationToken cancellationToken)
        {
            this.Device.ClearDevice();

            // Only the LEDs that both the device and the colour table cover are animated.
            this.LedColors = new UInt32[Math.Min(RAINBOW_COLORS.Length, this.Device.GetLedCount())];

            // Start the animation from its beginning
            this.StartLedIndex = -1;
            // Both indexes at -1 mark the start of a full cycle, which the first tick detects.
            this.FinishLedIndex = -1;

            // The handler is attached per run and removed after, so repeated runs do not stack
            // handlers.
            this.Timer.Elapsed += this.OnRainbowTimerElapsed;

            this.Timer.Start();

            cancellationToken.WaitHandle.WaitOne();

            this.Timer.Stop();

            this.Timer.Elapsed -= this.OnRainbowTimerElapsed;
        }

        /// <summary>
        /// With three LEDs: the first tick blacks everything and sets Finish to 2; the light then
        /// walks across LEDs 0, 1 and 2 in colour 2 and stays at 2. Finish drops to 1 and the next
        /// light walks over 0 and 1 in colour 1, then 0 is filled in colour 0. After that Finish is
        /// -1 with Start -1, so the following tick starts a new cycle.
        /// </summary>
        private void OnRainbowTimerElapsed(Object a, ElapsedEventArgs b)
        {
            // Set the first loop if we're about to start the animation
            if (this.StartLedIndex < 0 && this.FinishLedIndex < 0)
            {
                // Set all the lights to black...
                for (var i = 0; i < LedColors.Length; i++)
                {
                    this.LedColors[i] = 0x000000;
                }

                // ...and let the first colour run up to the last LED
                this.FinishLedIndex = LedColors.Length - 1;
            }
            else
            {
                // Ensure that we don't set light for an invalid index at the end of the animation loop
                if (StartLedIndex >= 0 && StartLedIndex < this.FinishLedIndex)
                {
                    // The LED at Finish is not cleared, so the light that has reached its end
                    // stays lit.
                    this.LedColors[this.StartLedIndex] = 0x000000;
                }

                this.StartLedIndex += 1;

                // Start has moved past the final position, so this pass is over; lowering Finish
                // shrinks the next pass and resetting Start restarts the light from LED 0.
                if (this.StartLedIndex > this.FinishLedIndex)
                {
                    // ...lets go to the next colour.
                    this.FinishLedIndex -= 1;
                    this.StartLedIndex = -1;
                }
                else
                {
                    // The colour depends on the pass, not on the position, so the moving light
                    // shows its destination's colour.
                    this.LedColors[this.StartLedIndex] = RAINBOW_COLORS[this.FinishLedIndex];
                }
            }

            // Every animated LED is rewritten on every tick, including ones that did not change.
            for (var i = 0; i < LedColors.Length; i++)
            {
                this.Device.SetLedColor(i, this.LedColors[i]);
            }
        }
    }
}
