/*
 * A wheel tool configured by two parameters: one adjustment that encoder turns drive, and a list
 * of command names placed in equal sectors around the ring. ProcessEncoderEvent forwards clicks to
 * the adjustment. ProcessTouchEvent maps a tap or touch-up position to a sector with GetSector and
 * runs that command. DrawActions places the same list at the same sector angles, so each drawn
 * icon sits at the centre of the area that runs it. Both parameters are read again on every event
 * and every draw, so a changed setting takes effect at the next use.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    using System;
    using System.Linq;

    /// <summary>
    /// The wheel tool a profile page sets up with actions: turning the wheel changes the page's
    /// adjustment ("adjustmentName"), and the commands of "actionNames" sit around the ring, each
    /// run by a tap on its sector.
    /// </summary>
    public class WheelToolGeneric : WheelTool
    {
        public const String AdjustmentNameParameter = "adjustmentName";

        public const String ActionNamesParameter = "actionNames";

        /// <summary>The wheel's round display is 240 by 240 pixels.</summary>
        protected const Int32 ImageSize = 240;

        /// <summary>
        /// The action list may be split by either of these two characters.
        /// </summary>
        private static readonly Char[] ActionNameSeparators = { (Char)0x1E, (Char)0x20AC };

        public WheelToolGeneric()
            : this("Actions", "Generic")
        {
        }

        protected WheelToolGeneric(String templateDisplayName, String templateGroupName)
            : base(templateDisplayName, templateGroupName)
        {
        }

        public override Boolean IsConfigurable => true;

        protected String AdjustmentName => this.GetParameter(AdjustmentNameParameter);

        /// <summary>
        /// A missing parameter gives an empty array, and RemoveEmptyEntries means adjacent or
        /// trailing separators produce no empty names.
        /// </summary>
        protected String[] ActionNames => this.GetParameter(ActionNamesParameter)?.Split(ActionNameSeparators, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<String>();

        /// <summary>True when the tool shows this action (its adjustment or one of its commands).</summary>
        public Boolean HasAction(String actionName)
            => !String.IsNullOrEmpty(actionName)
               && (String.Equals(this.AdjustmentName, actionName, StringComparison.OrdinalIgnoreCase)
                   || this.ActionNames.Any(name => String.Equals(name, actionName, StringComparison.OrdinalIgnoreCase)));

        public override Boolean ProcessEncoderEvent(DeviceEncoderEvent deviceEncoderEvent)
        {
            var adjustmentName = this.AdjustmentName;
            // With no adjustment, or zero clicks, the method returns false so the event is
            // reported as not handled.
            if (String.IsNullOrEmpty(adjustmentName) || deviceEncoderEvent.Clicks == 0)
            {
                return false;
            }

            this.ExecuteAction(adjustmentName, deviceEncoderEvent.Clicks);
            return true;
        }

        public override Boolean ProcessTouchEvent(DeviceTouchEvent deviceTouchEvent)
        {
            // Only a tap, or an event that IsTouchUp reports as a lift, runs a command; other
            // touch events are declined.
            if (deviceTouchEvent.EventType != DeviceTouchEventType.Tap && !deviceTouchEvent.IsTouchUp())
            {
                return false;
            }

            var actionNames = this.ActionNames;
            // The same array supplies the sector count and the name, so the index returned is
            // always within its bounds.
            var actionIndex = GetSector(deviceTouchEvent.X, deviceTouchEvent.Y, actionNames.Length);
            if (actionIndex < 0)
            {
                return false;
            }

            this.ExecuteAction(actionNames[actionIndex]);
            return true;
        }

        protected override BitmapImage CreateImage()
        {
            using var builder = new BitmapBuilder(ImageSize, ImageSize);
            builder.Clear(BitmapColor.Black);
            this.DrawActions(builder);
            return builder.ToImage();
        }

        /// <summary>The adjustment's image in the middle, the commands' images around the ring.</summary>
        protected void DrawActions(BitmapBuilder builder)
        {
            var adjustmentName = this.AdjustmentName;
            if (!String.IsNullOrEmpty(adjustmentName))
            {
                // The adjustment's image is centred at 90 px width, inside the middle zone that
                // GetSector leaves untouched.
                this.DrawActionImage(builder, adjustmentName, PluginImageSize.Width90, ImageSize / 2, ImageSize / 2);
            }

            var actionNames = this.ActionNames;
            for (var i = 0; i < actionNames.Length; i++)
            {
                var angle = GetSectorAngle(i, actionNames.Length);
                // Command icons sit on a 90 px circle; with 4 actions, index 1 is at 90 degrees,
                // that is (210, 120).
                var radius = ImageSize / 2 - 30;
                this.DrawActionImage(builder, actionNames[i], PluginImageSize.Width40,
                    ImageSize / 2 + (Int32)Math.Round(radius * Math.Sin(angle)), ImageSize / 2 - (Int32)Math.Round(radius * Math.Cos(angle)));
            }
        }

        /// <summary>The sector (0 at the top, clockwise) of a touch on the ring, -1 for the middle or no sectors.</summary>
        protected static Int32 GetSector(Int32 x, Int32 y, Int32 sectorCount)
        {
            // The offsets are taken from the centre with y flipped, so up is positive.
            var dx = x - ImageSize / 2.0;
            var dy = ImageSize / 2.0 - y;
            // A touch within 60 px of the centre (a quarter of 240), or an empty list, returns -1;
            // the empty-list check also avoids dividing by zero below.
            if (sectorCount <= 0 || Math.Sqrt(dx * dx + dy * dy) < ImageSize / 4.0)
            {
                return -1;
            }

            // Atan2 with x first gives the angle clockwise from the top, the same convention
            // GetSectorAngle uses; the left half comes back negative and is moved into 0..2π.
            var angle = Math.Atan2(dx, dy);
            if (angle < 0)
            {
                angle += 2 * Math.PI;
            }

            var sectorAngle = 2 * Math.PI / sectorCount;
            // Half a sector is added so each sector is centred on its icon, and the modulo folds
            // the last half back to 0: with 4 sectors, 350 degrees gives (350 + 45) / 90 = 4, so 4
            // % 4 = 0.
            return (Int32)((angle + sectorAngle / 2) / sectorAngle) % sectorCount;
        }

        private static Double GetSectorAngle(Int32 index, Int32 count) => 2 * Math.PI * index / count;

        private void DrawActionImage(BitmapBuilder builder, String actionName, PluginImageSize imageSize, Int32 centerX, Int32 centerY)
        {
            using var image = this.GetActionImage(actionName, imageSize);
            if (image != null)
            {
                // The image is centred on the given point, and an action without an image draws
                // nothing.
                builder.DrawImage(image, centerX - image.Width / 2, centerY - image.Height / 2);
            }
        }
    }
}
