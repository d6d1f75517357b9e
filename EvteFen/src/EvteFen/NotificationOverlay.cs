/*
 * Shows short-lived action overlays, either through a native operating-system overlay or on a
 * radial menu device. ZalbevanOverlayBase holds the shared flow: Show sanitizes the input, caches
 * what is displayed, calls the subclass's ShowOverlay and starts a one-shot timer whose expiry
 * calls Hide. UpdateSecondaryText reuses that cache. Subclasses decide how the overlay is drawn
 * and hidden and where the enabled setting is stored.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Timers;
    using EvteFen = global::Zalbevan.EvteFen;

    public class WebExtensionTabInfo
    {
        private readonly string _url;
        private readonly string _title;
        public string Url => this._url;
        public string Title => this._title;

        public WebExtensionTabInfo(string url, string title)
        {
            this._url = url;
            this._title = title;
        }
    }
    public class WebExtensionUrlChangedEventArgs : EventArgs
    {
        private readonly WebExtensionTabInfo _tabInfo;
        public WebExtensionTabInfo TabInfo => this._tabInfo;

        public WebExtensionUrlChangedEventArgs(WebExtensionTabInfo tabInfo)
        {
            this._tabInfo = tabInfo;
        }

    }
    /// <summary>
    /// Draws through the overlay returned by the native API. If that service is missing, the font
    /// is missing or setup throws, _nativeOverlay stays null, and every later Show and Hide call
    /// becomes a no-op.
    /// </summary>
    public class ZalbevanOverlay : ZalbevanOverlayBase
    {
        private readonly INativeOverlay _nativeOverlay;

        public ZalbevanOverlay(INativeApi nativeApi)
        {
            try
            {
                this._nativeOverlay = nativeApi.GetNativeOverlay();
                if (this._nativeOverlay == null)
                {
                    Tracer.Warning("ZalbevanOverlay: The operation system does not provide needed service");
                    return;
                }

                var secondaryIcons = new List<byte[]>();
                // Loads one embedded PNG for each secondary icon value except None, in the order
                // Enum.GetValues returns them, and hands the list to the native overlay.
                foreach (ZalbevanOverlaySecondaryIcon icon in Enum.GetValues(typeof(ZalbevanOverlaySecondaryIcon)))
                {
                    if (icon == ZalbevanOverlaySecondaryIcon.None)
                    {
                        continue;
                    }

                    var resourcePath = $"Service.Resources.ZalbevanOverlaySecondaryIcons.{icon}.png";
                    var content = EmbeddedResources.ReadBinaryFile(resourcePath);
                    secondaryIcons.Add(content);
                }

                var defaultFontStream = BitmapFonts.GetDefaultFontStream();
                if (defaultFontStream == null)
                {
                    Tracer.Warning("ZalbevanOverlay: The default bitmap font not found.");
                    this._nativeOverlay = null;
                    return;
                }

                this._nativeOverlay.Create(secondaryIcons, defaultFontStream);

                // The base constructor already read this setting, so the setter only persists it
                // and raises SettingsChanged if the value differs.
                this.IsEnabled = ZalbevanSettings.Instance.GetOverlayEnabled();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "ZalbevanOverlay: Error occurred when creating overlay.");
                this._nativeOverlay = null;
            }
        }

        protected override bool GetOverlayEnabled() => ZalbevanSettings.Instance.GetOverlayEnabled();

        protected override void SetOverlayEnabled(bool enable) => ZalbevanSettings.Instance.SetOverlayEnabled(enable);

        protected override void ShowOverlay(string primaryText, BitmapImage primaryIcon, string secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, string actionName, ProfileState profileState)
        {
            // Vector icons are rasterized in white at the Width50 size before their bytes are
            // sent.
            if (primaryIcon?.IsVectorImage ?? false)
            {
                primaryIcon = primaryIcon.VectorToBitmap(PluginImageSize.Width50, BitmapColor.White);
            }
            // The secondary icon is sent as its enum value minus one, an index into the icon list
            // passed to Create, which leaves out None. actionName and profileState are not used
            // here.
            this._nativeOverlay?.Show(
                primaryText,
                primaryIcon?.ToArray(),
                secondaryText,
                (int)secondaryIcon - 1);
        }

        protected override void HideOverlay() => this._nativeOverlay?.Hide();
    }
    /// <summary>
    /// Draws the overlay on the radial menu device in the profile's action colors, sized to the
    /// device's image width. Nothing is shown while no radial menu device is present.
    /// </summary>
    public class ZalbevanOverlay72 : ZalbevanOverlayBase
    {
        private readonly EvteFen _evteFen;

        public ZalbevanOverlay72(EvteFen evteFen) => this._evteFen = evteFen;

        protected override bool GetOverlayEnabled() => ZalbevanSettings.Instance.GetOverlayEnabled();

        protected override void SetOverlayEnabled(bool enable) => ZalbevanSettings.Instance.SetOverlayEnabled(enable);

        protected override void ShowOverlay(string primaryText, BitmapImage primaryIcon, string secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, string actionName, ProfileState profileState)
        {
            if (this._evteFen.Zalbevan7DeviceManager?.RadialMenuDevice is null)
            {
                return;
            }

            // Background and foreground colors are looked up for this action in the given profile
            // state. The same colors are also sent to the device along with the image.
            var actionBackgroundColor = ApplicationProfileImages.GetActionBackgroundColor(this._evteFen, profileState, actionName, 0xff303030);
            var actionIconColor = ApplicationProfileImages.GetActionForegroundColor(this._evteFen, profileState, actionName, 0xffffffff);

            var radialMenuActionImageSize = this._evteFen.Zalbevan7DeviceManager.RadialMenuDevice.ImageWidth;

            // The icon is fitted to the device. With no icon, a text image of primaryText is drawn
            // in the action colors. A vector icon is rasterized at the device width in the
            // foreground color. A bitmap of another width is resized to a square of that width.
            if (primaryIcon is null)
            {
                primaryIcon = ActionImageBuilder.GetTextImage(primaryText, actionName, null, (PluginImageSize)radialMenuActionImageSize, BitmapRotation.None, new BitmapColor(actionIconColor), new BitmapColor(actionBackgroundColor)).ToImage();
            }
            else if (primaryIcon.IsVectorImage)
            {
                primaryIcon = primaryIcon.VectorToBitmap(radialMenuActionImageSize, radialMenuActionImageSize, new BitmapColor(actionIconColor));
            }
            else if (primaryIcon.Width != radialMenuActionImageSize)
            {
                primaryIcon.Resize(radialMenuActionImageSize, radialMenuActionImageSize);
            }

            this._evteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.ShowOverlay(primaryText, primaryIcon, secondaryText, secondaryIcon, actionBackgroundColor, actionIconColor);
        }

        protected override void HideOverlay() => this._evteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.HideOverlay();
    }

    public abstract class ZalbevanOverlayBase
    {
        /// <summary>
        /// Elapsed is raised on a thread-pool thread, so the automatic Hide can run at the same
        /// time as calls made on other threads.
        /// </summary>
        private readonly System.Timers.Timer _timer;
        private bool _enabled;
        /// <summary>
        /// The last shown primary text, icon and action name are kept so UpdateSecondaryText can
        /// redraw the same overlay. Hide clears them.
        /// </summary>
        private string _primaryText;
        private BitmapImage _primaryIcon;
        private string _actionName;

        private EventHandler<OverlaySettingsChangedEventArgs> OverlaySettingsChanged;

        protected abstract bool GetOverlayEnabled();

        protected abstract void SetOverlayEnabled(bool enable);

        protected abstract void ShowOverlay(string primaryText, BitmapImage primaryIcon, string secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, string actionName, ProfileState profileState);

        protected abstract void HideOverlay();

        internal event EventHandler<OverlaySettingsChangedEventArgs> SettingsChanged
        {
            add => this.OverlaySettingsChanged += value;
            remove => this.OverlaySettingsChanged -= value;
        }

        public bool IsEnabled
        {
            get => this._enabled;
            set
            {
                if (value != this._enabled)
                {
                    this._enabled = value;

                    this.SetOverlayEnabled(this._enabled);

                    if (this.OverlaySettingsChanged != null)
                    {
                        this.OverlaySettingsChanged(this, new OverlaySettingsChangedEventArgs(this.IsEnabled));
                    }
                }
            }
        }

        public ZalbevanOverlayBase()
        {
            // The overlay is shown for 1500 ms. With AutoReset false, the timer fires once per
            // Start.
            this._timer = new System.Timers.Timer(1500);
            this._enabled = true;
            this._timer.AutoReset = false;
            this._timer.Elapsed += this.OnTimerElapsed;

            // This abstract call runs before any subclass constructor body, so overrides must not
            // rely on subclass fields. The two overrides here only read settings.
            this._enabled = this.GetOverlayEnabled();
        }

        public void Show(string primaryText, BitmapImage primaryIcon, string secondaryText = null, ZalbevanOverlaySecondaryIcon secondaryIcon = ZalbevanOverlaySecondaryIcon.None, string actionName = null, ProfileState profileState = null)
        {
            try
            {
                if (!this.IsEnabled)
                {
                    return;
                }

                // Secondary text and a secondary icon cannot be used together. Such a call is
                // logged and nothing is shown.
                if (secondaryText is not null && secondaryIcon != ZalbevanOverlaySecondaryIcon.None)
                {
                    Tracer.Warning($"ZalbevanOverlay.Show: action=\"{primaryText}\", secondary text \"{secondaryText}\" is set together with secondary icon {secondaryIcon}");
                    return;
                }

                // Each text is reduced to one printable line: non-printable characters are removed
                // and line breaks become spaces.
                primaryText = primaryText?.RemoveNonPrintableCharacters("")?.ReplaceNewLineWithSpaces();
                secondaryText = secondaryText?.RemoveNonPrintableCharacters("")?.ReplaceNewLineWithSpaces();

                // Bitmaps are brought to the Width50 size. Vector icons are left for the subclass
                // to rasterize.
                if (primaryIcon is not null && !primaryIcon.IsVectorImage && primaryIcon.Width != PluginImageSize.Width50.GetWidth())
                {
                    primaryIcon.Resize(PluginImageSize.Width50);
                }

                this._primaryText = primaryText;
                this._primaryIcon = primaryIcon;
                this._actionName = actionName;

                // Stopping before showing and starting afterwards resets the countdown, so
                // repeated Show calls keep the overlay up until 1.5 seconds after the last one.
                this._timer.Stop();

                this.ShowOverlay(primaryText, primaryIcon, secondaryText, secondaryIcon, actionName, profileState);

                this._timer.Start();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "ZalbevanOverlay.Show: exception");
            }
        }

        public void Hide()
        {
            try
            {
                this._primaryText = null;
                this._primaryIcon = null;
                this._actionName = null;

                this._timer.Stop();

                this.HideOverlay();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "ZalbevanOverlay.Hide: exception");
            }
        }

        public void UpdateSecondaryText(string secondaryText, string actionName)
        {
            if (this.IsEnabled)
            {
                // Only the overlay still showing the same action, compared ignoring case, is
                // updated, and only with non-empty text. The cached primary text and icon are
                // shown again without a profile state, which also restarts the hide timer.
                if (!string.IsNullOrEmpty(this._actionName) && this._actionName.EqualsNoCase(actionName) && !string.IsNullOrEmpty(secondaryText))
                {
                    this.Show(this._primaryText, this._primaryIcon, secondaryText, ZalbevanOverlaySecondaryIcon.None, actionName);
                }
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e) => this.Hide();
    }

    public class OverlaySettingsChangedEventArgs : EventArgs
    {
        private readonly bool _enabled;
        public bool Enabled => this._enabled;

        public OverlaySettingsChangedEventArgs(bool enabled)
        {
            this._enabled = enabled;
        }
    }
}
