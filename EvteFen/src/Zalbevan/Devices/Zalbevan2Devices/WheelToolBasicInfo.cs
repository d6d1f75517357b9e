/*
 * Draws a wheel info screen showing the week number and the current time, then, when available,
 * the workspace name, the active application's name and the current plugin mode. A five-second
 * timer is attached in OnStart and detached in OnStop. On each tick it redraws only if the minute
 * has changed since CreateImage last recorded it. The active application is found by matching the
 * foreground process against the profile manager, falling back to the default application.
 */
namespace Zalbevan.Devices.Zalbevan2Devices
{
    using System;
    using System.Globalization;
    using System.Reflection;
    using System.Timers;

    using global::EvteFen;
    using global::EvteFen.Devices.Zalbevan2Devices;

    public class WheelToolBasicInfo : WheelTool
    {
        private readonly Timer _timer;
        /// <summary>
        /// -1 never equals a real minute (0 to 59), so the first tick always draws.
        /// </summary>
        private int _minute = -1;

        public WheelToolBasicInfo()
            : base("BasicInfo", "/")
            => this._timer = new Timer(5000.0);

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

        private void OnPluginModeChanged(object sender, PluginModeChangedEventArgs e)
        {
            // Redraws only between OnStart and OnStop, while the timer is running.
            if (this._timer.Enabled)
            {
                this.Draw();
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (DateTime.Now.Minute != this._minute)
            {
                this.Draw();
            }
        }

        protected override BitmapImage CreateImage()
        {
            DateTime now = DateTime.Now;
            // The minute is recorded before drawing so that later ticks within the same minute
            // skip redrawing.
            this._minute = now.Minute;
            DeviceState20 owner = this.Owner as DeviceState20;
            using ImageBuilder imageBuilder = new ImageBuilder(Zalbevan2DeviceDisplayType.Wheel, owner?.DeviceInfo.Type ?? DeviceType.Zalbevan2);
            // Weeks start on Monday, and week 1 is the first week with at least four days in the
            // new year.
            int weekOfYear = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(now, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            imageBuilder.Clear(BitmapColor.Black);

            imageBuilder.DrawText($"W{weekOfYear}", 0, 90, 140, 24, new BitmapColor(150u), 12);
            imageBuilder.DrawText(now.ToString("HH:mm:ss"), 0, 71, 140, 24, BitmapColor.White, 16);

            ProfileState20 profileState = owner?.ProfileState as ProfileState20;
            // Without a profile state, only the week number and the time are drawn.
            if (profileState == null)
            {
                return imageBuilder.ToImage();
            }
            ProfileLayoutWorkspace20 profileLayoutWorkspace20 = profileState?.GetWorkspace();
            var profileName = profileLayoutWorkspace20?.DisplayName ?? null;
            if (!string.IsNullOrEmpty(profileName))
            {
                imageBuilder.DrawText(profileName, 0, 94, 140, 24, BitmapColor.White, 14);
            }

            // ~BindingFlags.Default sets every flag, so the lookup includes non-public and static
            // members. If the property is missing or holds some other type, evteFen stays null and
            // no application is drawn.
            PropertyInfo property = owner?.GetType()?.GetProperty("Service", ~BindingFlags.Default);
            EvteFen evteFen = property?.GetValue(owner) as EvteFen;
            NativeProcess nativeProcess = null;
            SupportedApplication supportedApplication;
            if (evteFen != null)
            {
                nativeProcess = this.NativeApi.GetNativeMethods().GetActiveProcess();
                // Matches the foreground process by name and file path; if no application matches,
                // the default application is used instead.
                supportedApplication = evteFen.ProfileManager.GetApplicationByProcessName(DeviceType.Zalbevan2, nativeProcess.ProcessName, nativeProcess.ProcessFilePath) ?? evteFen.ProfileManager.GetDefaultApplication(DeviceType.Zalbevan2);
            }
            else
            {
                supportedApplication = null;
            }
            SupportedApplication activeApplication = supportedApplication;
            if (activeApplication != null)
            {
                if (!string.IsNullOrEmpty(activeApplication.DisplayName))
                {
                    imageBuilder.DrawText(activeApplication.DisplayName, 0, 97, 140, 24, new BitmapColor(120u), 16);
                }
                // An application here implies evteFen was non-null, so using the plugin manager
                // below is reached only in that case.
                if (activeApplication.Modes.Length > 1 && activeApplication.HasNativePlugin)
                {
                    // A missing plugin or mode produces null, and the text is skipped.
                    string modeName = evteFen.PluginManager.GetPlugin(activeApplication.NativePluginName)?.CurrentModeOrSubmode?.DisplayName;
                    if (!string.IsNullOrEmpty(modeName))
                    {
                        imageBuilder.DrawText(modeName, 0, 99, 140, 24, new BitmapColor(150u), 12);
                    }
                }
            }
            return imageBuilder.ToImage();
        }
    }
}
