/*
 * Draws a wheel tool showing the week number and the current date and time, and, when device state
 * allows, the workspace, the active application and its plugin mode. OnStart and OnStop attach and
 * detach a five-second timer. Each tick redraws only if the minute differs from the one recorded
 * by the last CreateImage, so the clock updates about once a minute.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    using System;
    using System.Timers;
    using EvteFen;
    using EvteFen.Devices.Zalbevan2Devices;

    public class WheelToolBasicInfo : WheelTool
    {
        private readonly Timer _timer;
        private int _timerMinute = -1;

        /// <summary>
        /// The timer interval is 5000 ms, so a new minute is drawn at most about five seconds late.
        /// </summary>
        public WheelToolBasicInfo() : base(Strings.GetString("24804a41a7"), Strings.GetString("541e20ea98"))
            => this._timer = new Timer(5000);

        protected override void OnStart()
        {
            this._timer.Elapsed += this.OnTimerElapsed;
            this._timer.Start();
        }

        protected override void OnStop()
        {
            this._timer.Stop();
            this._timer.Elapsed -= this.OnTimerElapsed;
        }

        private void OnPluginModeChanged(Object sender, PluginModeChangedEventArgs e)
        {
            if (this._timer.Enabled)
            {
                base.Draw();
            }
        }

        /// <summary>
        /// CreateImage stores the minute it drew, so this check fails on later ticks within the
        /// same minute.
        /// </summary>
        private void OnTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            if (DateTime.Now.Minute != this._timerMinute)
            {
                base.Draw();
            }
        }

        protected override BitmapImage CreateImage()
        {
            var deviceState = this.Owner as DeviceState20;
            var now = DateTime.Now;
            this._timerMinute = now.Minute;

            // Without a DeviceState20 owner, ZalbevanLive is used as the display type, and only the
            // time and week are drawn.
            var deviceType = deviceState is not null ? deviceState.DeviceInfo.Type : DeviceType.ZalbevanLive;
            using var builder = new ImageBuilder(Zalbevan2DeviceDisplayType.Wheel, deviceType);
            // Weeks start on Monday, and the first week of the year is the first one with at least
            // four days in that year.
            var weekNumber = System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(now, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            builder.Clear(BitmapColor.Black);
            builder.DrawText($"Week {weekNumber}", 0, 145, 218, 59, new BitmapColor(0xD0D0D0), 18);
            builder.DrawText($"{now}", 0, 114, 218, 59, BitmapColor.White, 12);
            // Each missing piece of state from here on returns the image drawn so far instead of
            // failing.
            if (deviceState is null)
            {
                return builder.ToImage();
            }
            var profileState = deviceState.ProfileState as ProfileState20;
            if (profileState is null)
            {
                return builder.ToImage();
            }
            var workspaceName = profileState.GetWorkspace()?.DisplayName;
            if (!String.IsNullOrEmpty(workspaceName))
            {
                builder.DrawText(workspaceName, 0, 83, 218, 59, BitmapColor.White, 22);
            }
            // Reads the ParentZalbevanDevice property by reflection, whether public or not; if the
            // property is absent or its value is not an EvteFen, the result is null.
            var nativeApi = deviceState.GetType().GetProperty("ParentZalbevanDevice", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(deviceState) as EvteFen;
            if (nativeApi is null)
            {
                return builder.ToImage();
            }
            var process = this.NativeApi.GetNativeMethods().GetActiveProcess();
            // Falls back to the default application when no application matches the active
            // process.
            var currentApplication = nativeApi.ProfileManager.GetApplicationByProcessName(DeviceType.ZalbevanLive, process.ProcessName, process.ProcessFilePath) ?? nativeApi.ProfileManager.GetDefaultApplication(DeviceType.ZalbevanLive);
            if (currentApplication is not null)
            {
                if (!String.IsNullOrEmpty(currentApplication.DisplayName))
                {
                    builder.DrawText(currentApplication.DisplayName, 0, 180, 218, 59, new BitmapColor(0x808080), 12);
                }
                // The plugin mode line is drawn only for applications with more than one mode and
                // a native plugin.
                if (currentApplication.Modes.Length > 1 && currentApplication.HasNativePlugin)
                {
                    var pluginMode = nativeApi.PluginManager.GetPlugin(currentApplication.NativePluginName)?.CurrentModeOrSubmode?.DisplayName;
                    if (!String.IsNullOrEmpty(pluginMode))
                    {
                        builder.DrawText(pluginMode, 0, 81, 218, 59, new BitmapColor(0xD0D0D0), 18);
                    }
                }
            }
            return builder.ToImage();
        }
    }
}
