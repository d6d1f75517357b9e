/*
 * Draws an analog clock face on the wheel's round display and calls Draw once a second while the
 * tool runs. The constructor wires a repeating one-second timer to Draw, and OnStart and OnStop
 * start and stop that timer. CreateImage reads the local time at each call and paints twelve hour
 * dots, three hands and a centre hub with two static helpers. Encoder turns are still handled by
 * the inherited generic behaviour.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    using System;
    using System.Timers;

    /// <summary>
    /// A clock face on the wheel's round display, redrawn every second while it runs; turning the
    /// wheel still changes the page's adjustment, as with every generic tool.
    /// </summary>
    public class WheelToolAnalogClock : WheelToolGeneric
    {
        /// <summary>
        /// A System.Timers timer repeats by default, so after Start it raises Elapsed every 1000 ms
        /// until OnStop stops it.
        /// </summary>
        private readonly Timer _timer = new Timer(1000);

        public WheelToolAnalogClock()
            : base("Analog clock", "Generic")
        {
            this._timer.Elapsed += this.OnTimerElapsed;
        }

        public override Boolean IsConfigurable => false;

        protected override void OnStart() => this._timer.Start();

        protected override void OnStop() => this._timer.Stop();

        protected override BitmapImage CreateImage()
        {
            var now = DateTime.Now;
            using var builder = new BitmapBuilder(ImageSize, ImageSize);
            builder.Clear(BitmapColor.Black);

            const Int32 center = ImageSize / 2;
            for (var hour = 0; hour < 12; hour++)
            {
                // The dots sit 30 degrees apart, 12 px inside the edge; hours 0, 3, 6 and 9 get
                // radius 6 and the rest radius 3.
                DrawDot(builder, hour * 30.0, center - 12, hour % 3 == 0 ? 6 : 3, BitmapColor.White);
            }

            // The hour hand advances within the hour: at 14:30 the angle is (2 + 0.5) * 30 = 75
            // degrees from the top.
            DrawHand(builder, (now.Hour % 12 + now.Minute / 60.0) * 30.0, center * 0.5, 5, BitmapColor.White);
            DrawHand(builder, (now.Minute + now.Second / 60.0) * 6.0, center * 0.75, 4, BitmapColor.White);
            DrawHand(builder, now.Second * 6.0, center * 0.85, 2, new BitmapColor(255, 0, 0));
            builder.FillCircle(center, center, 6, BitmapColor.White);
            return builder.ToImage();
        }

        private static void DrawHand(BitmapBuilder builder, Double degrees, Double length, Int32 width, BitmapColor color)
        {
            // The hand is a row of filled circles spaced one width apart from the centre outward:
            // length 60 and width 5 give dots at 0, 5, ... 60.
            for (var distance = 0.0; distance <= length; distance += width)
            {
                DrawDot(builder, degrees, distance, width, color);
            }
        }

        private static void DrawDot(BitmapBuilder builder, Double degrees, Double distance, Int32 radius, BitmapColor color)
        {
            var radians = degrees * Math.PI / 180.0;
            // Angles run clockwise from 12 o'clock, and y grows downward, so cos is subtracted: 90
            // degrees at distance 100 lands at (220, 120).
            builder.FillCircle(ImageSize / 2 + (Int32)Math.Round(distance * Math.Sin(radians)), ImageSize / 2 - (Int32)Math.Round(distance * Math.Cos(radians)), radius, color);
        }

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, because no synchronizing object is set.
        /// </summary>
        private void OnTimerElapsed(Object sender, ElapsedEventArgs e) => this.Draw();
    }
}
