/*
 * Draws a flight through stars on the rectangular display, and on the round display when the
 * device has one, while one random LED at a time fades up and then switches off. StarfieldBuilder
 * keeps 1024 stars in 3D space, and each GetNextImage call moves them toward the viewer by 256
 * units and projects them into a fresh bitmap. StarfieldScreenSaver drives two timers: a 100 ms
 * one that renders a frame per builder, and a 1 ms one whose handler stops and restarts itself to
 * step the LED fade.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    using System;
    using System.Threading;
    using System.Timers;

    public class StarfieldBuilder {
        private readonly BitmapBuilder BitmapBuilder;
        private readonly Star[] Stars = new Star[1024];
        private readonly float ViewScale;
        private readonly Random Random = new Random();
        private const int width = 1000;
        private const int height = 2000;
        private const int radius = 25;

        public StarfieldBuilder(int width, int height)
        {
            this.BitmapBuilder = new BitmapBuilder(width, height);
            // Maps the 2000-unit projected range onto the bitmap; a width of 240 gives 0.12.
            this.ViewScale = width / 2000f;
            for (var i = 0; i < this.Stars.Length; i++)
            {
                // X and Y start in [-1000, 1000) and Z in [0, 2000); a star at Z 0 is reset by its
                // first update before it is drawn.
                this.Stars[i] = new Star(
                    this.Random.Next(-1000, 1000),
                    this.Random.Next(-1000, 1000),
                    this.Random.Next(0, 2000)
                );
            }
        }

        public BitmapImage GetNextImage()
        {
            // Locking on the builder keeps overlapping timer ticks from drawing into the same
            // bitmap at once.
            lock (this.BitmapBuilder)
            {
                this.BitmapBuilder.TranslateToCenter();
                this.BitmapBuilder.Clear(BitmapColor.Black);

                for (var x = 0; x < this.Stars.Length; x += 1)
                {
                    var star = this.Stars[x];
                    if (star == null)
                    {
                        continue;
                    }

                    // Updating before drawing keeps Z at least 1 in DrawStar, since a star that
                    // drops below 1 is moved back to 2000 first, so the projection never divides
                    // by zero.
                    UpdateStar(star, 256);
                    DrawStar(star);
                }

                return this.BitmapBuilder.ToImage();
            }
        }

        private void UpdateStar(Star star, Int32 velocity)
        {
            star.Z -= velocity;
            if (star.Z < 1)
            {
                star.X = this.Random.Next(-1000, 1000);
                star.Y = this.Random.Next(-1000, 1000);
                star.Z = 2000f;
            }
        }

        private void DrawStar(Star star)
        {
            // X 500 at Z 1000 gives px 1000, which times a ViewScale of 0.12 is 120 pixels right
            // of centre.
            float px = 2000f * star.X / star.Z;
            float py = 2000f * star.Y / star.Z;
            // Scale is 0 at Z 2000 and 0.5 at Z 1000, so far stars vanish and a mid-depth star
            // draws the 25-radius circle at half size.
            float scale = (2000f - star.Z) / 2000f;
            this.BitmapBuilder.ResetMatrix();
            this.BitmapBuilder.TranslateToCenter();
            this.BitmapBuilder.Translate(px * this.ViewScale, py * this.ViewScale);
            this.BitmapBuilder.Scale(scale, scale);
            this.BitmapBuilder.FillCircle(0, 0, radius, BitmapColor.White);
            this.BitmapBuilder.ResetMatrix();
        }

        private class Star
        {
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }

            public Star(float x, float y, float z)
            {
                this.X = x;
                this.Y = y;
                this.Z = z;
            }
        }
    }

    public class StarfieldScreenSaver : ScreenSaver
    {
        private readonly System.Timers.Timer _displayTimer;
        private StarfieldBuilder _starfieldBuilder;
        private StarfieldBuilder _roundStarfieldBuilder;
        private readonly System.Timers.Timer _ledTimer;
        private readonly Random Random = new Random();
        private int _ledCount;
        private int _ledIndex;
        private int _color;
        private const int MaxColor = 20;

        public StarfieldScreenSaver()
            : base()
        {
            this._displayTimer = new System.Timers.Timer(100);
            this._displayTimer.Elapsed += (sender, e) => this.UpdateDisplays();

            this._ledTimer = new System.Timers.Timer(1);
            this._ledTimer.Elapsed += (sender, e) => UpdateLed();
        }

        public override string GetDisplayName() => "Starfield";

        protected override void SaveScreen(CancellationToken cancellationToken)
        {
            this.Device.ClearDevice();

            this._starfieldBuilder = new StarfieldBuilder(240, 240);

            if (this.Device.HasRoundDisplay)
            {
                // The round builder uses a 180 by 180 bitmap and stays null without a round
                // display, which UpdateDisplays checks.
                this._roundStarfieldBuilder = new StarfieldBuilder(180, 180);
            }

            this._ledIndex = this.GetRandomLedIndex();
            this._color = 0;
            this._ledCount = this.Device.GetLedCount();

            this._displayTimer.Start();
            this._ledTimer.Start();
            cancellationToken.WaitHandle.WaitOne();
            this._displayTimer.Stop();
            this._ledTimer.Stop();
        }

        private void UpdateDisplays()
        {
            using (var bitmapImage = this._starfieldBuilder.GetNextImage())
            {
                this.Device.DrawRectangularDisplay(bitmapImage);
            }

            if (this._roundStarfieldBuilder != null)
            {
                using (var bitmapImage = this._roundStarfieldBuilder.GetNextImage())
                {
                    this.Device.DrawRoundDisplay(bitmapImage);
                }
            }
        }

        private void UpdateLed()
        {
            // Stopping at entry means the 1 ms interval never lets two fade steps overlap; the gap
            // between steps is the interval plus the time SetLedColor takes.
            this._ledTimer.Stop();

            this._color += 1;

            if (this._color >= 0)
            {
                if (this._color <= MaxColor)
                {
                    // Equal red, green and blue from 0 to 255 over MaxColor steps: _color 10 gives
                    // 255 * 10 / 20 = 127.
                    var brightness = (Byte)(0xFF * this._color / MaxColor);
                    this.Device.SetLedColor(this._ledIndex, brightness, brightness, brightness);
                }
                else
                {
                    // After the full-brightness step the current LED is switched off and a
                    // different random LED is chosen to fade up next.
                    this._color = 0;
                    Int32 ledIndex;
                    do
                    {
                        ledIndex = this.GetRandomLedIndex();
                    }
                    while (this._ledIndex == ledIndex);

                    this.Device.SetLedColor(this._ledIndex, 0x000000);
                    this._ledIndex = ledIndex;
                }
            }

            if (!this.CancellationToken.IsCancellationRequested)
            {
                this._ledTimer.Start();
            }
        }

        private Int32 GetRandomLedIndex() => this.Random.Next(0, this._ledCount);

        /// <summary>
        /// Both timers are created in the constructor and released here when the base Dispose calls
        /// this with true.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                this._displayTimer?.Dispose();
                this._ledTimer?.Dispose();
            }
        }
    }
}
