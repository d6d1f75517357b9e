/*
 * Holds small event-argument and data types, plus overlay classes that show a short-lived popup
 * with a primary text and icon and an optional secondary text or icon. ZalbevanOverlayBase holds
 * the shared logic. It checks the enabled flag, cleans the text, calls the subclass's ShowOverlay,
 * remembers what is shown, and starts a one-shot timer whose expiry calls Hide. ZalbevanOverlay
 * draws through a native overlay object, which it prepares once with icon images and a font.
 * ZalbevanOverlay72 renders at a radial menu device's image size and colours. DisabledPlugin
 * builds minimal plugin metadata for a plugin file path.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using EvteFen = global::Zalbevan.EvteFen;

    /// <summary>
    /// Immutable pair of a browser tab's URL and title, handed to subscribers through
    /// WebExtensionUrlChangedEventArgs.
    /// </summary>
    public class WebExtensionTabInfo
    {
        private readonly string url;
        private readonly string title;

        public string Url => this.url;
        public string Title => this.title;

        public WebExtensionTabInfo(string url, string title)
        {
            this.url = url;
            this.title = title;
        }
    }

    public class WebExtensionUrlChangedEventArgs : EventArgs
    {
        private readonly WebExtensionTabInfo tabInfo;

        public WebExtensionTabInfo TabInfo => this.tabInfo;

        public WebExtensionUrlChangedEventArgs(WebExtensionTabInfo tabInfo)
        {
            this.tabInfo = tabInfo;
        }
    }

    //#####################################################################################
    #region ZalbevanOverlay

    public class ZalbevanOverlay : ZalbevanOverlayBase
    {
        private readonly INativeOverlay nativeOverlay;

        /// <summary>
        /// Any failure while preparing the native overlay is logged and leaves nativeOverlay null,
        /// so the constructor does not throw, and later Show and Hide calls do nothing through
        /// their null-conditional calls. The base constructor has already run by the time this body
        /// starts.
        /// </summary>
        public ZalbevanOverlay(INativeApi nativeApi)
        {
            try
            {
                this.nativeOverlay = nativeApi.GetNativeOverlay();
                if (this.nativeOverlay is null)
                {
                    Tracer.Warning("Zalbevan Overlay is not supported for this device");
                    return;
                }

                // Collects one embedded PNG per secondary icon in ascending enum value order,
                // skipping None, so an icon's position in this list is the index the native side
                // later receives from Show.
                var icons = new List<byte[]>();
                foreach (ZalbevanOverlaySecondaryIcon icon in Enum.GetValues(typeof(ZalbevanOverlaySecondaryIcon)))
                {
                    if (icon == ZalbevanOverlaySecondaryIcon.None)
                    {
                        continue; // The "none" mode needs no resource (index 0 = no icon is handled in the native code)
                    }
                    var image = EmbeddedResources.ReadBinaryFile($"EvteFen.Images.OverlayIcon{icon}.png");
                    icons.Add(image);
                }

                //----------------------------------------------------------------------

                var fontData = BitmapFonts.GetDefaultFontStream();
                this.nativeOverlay.Create(icons, fontData);

                // The setter ignores an unchanged value, and the base constructor already read
                // this same setting, so this assignment only has an effect if the stored setting
                // changed in between.
                this.IsEnabled = ZalbevanSettings.Instance.GetOverlayEnabled();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Error while initializing the native overlay");
                this.nativeOverlay = null;
            }
        }

        /// <summary>
        /// Both overlay classes here read and write the enabled flag through the shared
        /// ZalbevanSettings instance, so they share one stored value.
        /// </summary>
        protected override bool GetOverlayEnabled() => ZalbevanSettings.Instance.GetOverlayEnabled();

        protected override void SetOverlayEnabled(Boolean enable) => ZalbevanSettings.Instance.SetOverlayEnabled(enable);

        protected override void ShowOverlay(String primaryText, BitmapImage primaryIcon, String secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, String actionName, ProfileState profileState)
        {
            // The native side receives raw image bytes, so a vector icon is first rasterized in
            // white at the Width90 size.
            if (primaryIcon?.IsVectorImage == true)
            {
                primaryIcon = primaryIcon.VectorToBitmap(PluginImageSize.Width90, BitmapColor.White);
            }

            // The secondary icon value is shifted down by one because None added no image to the
            // list passed to Create.
            this.nativeOverlay?.Show(primaryText, primaryIcon?.ToArray(), secondaryText, (int)secondaryIcon - 1);
        }

        protected override void HideOverlay() => this.nativeOverlay?.Hide();
    }

    #endregion

    //#####################################################################################
    #region ZalbevanOverlay72

    public class ZalbevanOverlay72 : ZalbevanOverlayBase
    {
        private readonly EvteFen evteFen;

        public ZalbevanOverlay72(EvteFen evteFen)
        {
            this.evteFen = evteFen;
        }

        protected override bool GetOverlayEnabled() => ZalbevanSettings.Instance.GetOverlayEnabled();

        protected override void SetOverlayEnabled(Boolean enable) => ZalbevanSettings.Instance.SetOverlayEnabled(enable);

        protected override void ShowOverlay(string primaryText, BitmapImage primaryIcon, string secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, string actionName, ProfileState profileState)
        {
            // Without a radial menu device there is nothing to draw on, so the call returns
            // silently; the base class still starts its hide timer afterwards.
            if (this.evteFen.Zalbevan7DeviceManager?.RadialMenuDevice == null)
            {
                return;
            }
            // The colours are looked up for the action and profile state, and the last argument
            // supplies a fixed default colour value for each lookup.
            var backgroundColor = ApplicationProfileImages.GetActionBackgroundColor(this.evteFen, profileState, actionName, 0xff303030);
            var foregroundColor = ApplicationProfileImages.GetActionForegroundColor(this.evteFen, profileState, actionName, 0xffffffff);
            var size = this.evteFen.Zalbevan7DeviceManager.RadialMenuDevice.ImageWidth;
            // The icon is brought to the device's square image size. With no icon, a text image is
            // rendered; a vector icon is rasterized in the foreground colour; a bitmap is resized
            // only when its width differs. For example, with an ImageWidth of 116, a bitmap the
            // base class already resized to Width90 is resized again to 116 by 116.
            if (primaryIcon == null)
            {
                primaryIcon = ActionImageBuilder.GetTextImage(primaryText, actionName, null, (PluginImageSize)size, BitmapRotation.Rotate0, new BitmapColor(foregroundColor), new BitmapColor(backgroundColor), ActionImageBuilderFlags.None).ToImage();
            }
            else if (primaryIcon.IsVectorImage)
            {
                primaryIcon = primaryIcon.VectorToBitmap(size, size, new BitmapColor(foregroundColor));
            }
            else if (primaryIcon.Width != size)
            {
                primaryIcon.Resize(size, size);
            }
            this.evteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.ShowOverlay(primaryText, primaryIcon, secondaryText, secondaryIcon, backgroundColor, foregroundColor);
        }

        protected override void HideOverlay() => this.evteFen.Zalbevan7DeviceManager.RadialMenuMessageHandler.HideOverlay();
    }

    #endregion

    #region ZalbevanOverlayBase

    /// <summary>
    /// Subclasses supply storage for the enabled flag and the actual drawing. This class decides
    /// whether to show at all, keeps the last primary content for UpdateSecondaryText, and hides
    /// the overlay 3500 ms after the most recent Show.
    /// </summary>
    public abstract class ZalbevanOverlayBase
    {
        /// <summary>
        /// One-shot timer. Its Elapsed handler runs on a thread-pool thread, so Hide and
        /// HideOverlay can run on a thread other than the one that called Show.
        /// </summary>
        private readonly System.Timers.Timer timer;
        private Boolean isEnabled;
        /// <summary>
        /// Last shown content, kept so UpdateSecondaryText can redraw with new secondary text; Hide
        /// clears it.
        /// </summary>
        private String primaryText;
        private BitmapImage primaryIcon;
        private String actionName;

        internal event EventHandler<OverlaySettingsChangedEventArgs> SettingsChanged;

        public Boolean IsEnabled
        {
            get
            {
                return this.isEnabled;
            }
            set
            {
                // Only a real change is written to settings and announced, so assigning the
                // current value neither writes settings nor raises SettingsChanged.
                if (value == this.isEnabled)
                {
                    return;
                }
                this.isEnabled = value;
                SetOverlayEnabled(this.isEnabled);
                this.SettingsChanged?.Invoke(this, new OverlaySettingsChangedEventArgs(this.IsEnabled));
            }
        }

        protected abstract Boolean GetOverlayEnabled();
        protected abstract void SetOverlayEnabled(Boolean enable);
        protected abstract void ShowOverlay(String primaryText, BitmapImage primaryIcon, String secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, String actionName, ProfileState profileState);
        protected abstract void HideOverlay();

        public ZalbevanOverlayBase()
        {
            this.timer = new System.Timers.Timer(3500);
            // isEnabled starts as true before the stored setting is read. If the setting is also
            // true, the setter does nothing. If it is false, the setter writes false back and
            // raises SettingsChanged, which has no subscribers yet. GetOverlayEnabled is a virtual
            // call that runs before the derived constructor's body.
            this.isEnabled = true;
            this.timer.AutoReset = false;
            this.timer.Elapsed += this.OnTimerElapsed;

            this.IsEnabled = GetOverlayEnabled();
        }

        public void Show(String primaryText, BitmapImage primaryIcon, String secondaryText = null, ZalbevanOverlaySecondaryIcon secondaryIcon = ZalbevanOverlaySecondaryIcon.None, String actionName = null, ProfileState profileState = null)
        {
            try
            {
                if (!this.IsEnabled)
                {
                    return;
                }

                // Secondary text and a secondary icon cannot be combined: passing "50%" together
                // with any icon other than None logs a warning and shows nothing.
                if (secondaryText != null && secondaryIcon != ZalbevanOverlaySecondaryIcon.None)
                {
                    Tracer.Warning($"Primary text [{primaryText}], secondary text is specified [{secondaryText}] but the Secondary Icon is {secondaryIcon}");
                    return;
                }

                //------------------------------------------------------------------------------
                // Clean the text

                primaryText = primaryText?.RemoveNonPrintableCharacters()?.ReplaceNewLineWithSpaces();
                secondaryText = secondaryText?.RemoveNonPrintableCharacters()?.ReplaceNewLineWithSpaces();
                // Raster icons are normalised to Width90 here, while vector icons pass through so
                // each subclass can rasterize them at its own size.
                if (primaryIcon?.IsVectorImage == false && primaryIcon.Width != PluginImageSize.Width90.GetWidth())
                {
                    primaryIcon.Resize(PluginImageSize.Width90);
                }

                //------------------------------------------------------------------------------
                // Display the overlay

                this.timer.Stop();
                this.ShowOverlay(primaryText, primaryIcon, secondaryText, secondaryIcon, actionName, profileState);

                this.primaryText = primaryText;
                this.primaryIcon = primaryIcon;
                this.actionName = actionName;

                // Hide after a few seconds
                this.timer.Start();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Error while showing the overlay");
            }
        }

        public void Hide()
        {
            try
            {
                // Clearing the stored action name makes UpdateSecondaryText do nothing until the
                // next Show.
                this.primaryText = null;
                this.primaryIcon = null;
                this.actionName = null;
                this.timer.Stop();
                this.HideOverlay();
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Error while hiding the overlay");
            }
        }

        public void UpdateSecondaryText(String secondaryText, String actionName)
        {
            if (this.IsEnabled)
            {
                // Updates apply only to the overlay currently shown for the same action, compared
                // case-insensitively; empty text, or no current action, leaves the overlay as it
                // is.
                if (String.IsNullOrEmpty(secondaryText) || String.IsNullOrEmpty(this.actionName) || !this.actionName.EqualsNoCase(actionName))
                {
                    return;
                }
                // Passing None as the icon gets past the check in Show. Show restarts the hide
                // timer, and the profile state falls back to its null default.
                this.Show(this.primaryText, this.primaryIcon, secondaryText, ZalbevanOverlaySecondaryIcon.None, actionName);
            }
        }

        private void OnTimerElapsed(Object _, System.Timers.ElapsedEventArgs __)
        {
            this.Hide();
        }
    }

    #endregion

    #region OverlaySettingsChangedEventArgs

    public class OverlaySettingsChangedEventArgs : EventArgs
    {
        private readonly Boolean enabled;

        public Boolean Enabled => this.enabled;

        public OverlaySettingsChangedEventArgs(Boolean enabled)
        {
            this.enabled = enabled;
        }
    }

    #endregion

    //#####################################################################################
    #region DisabledPlugin

    // This class contains the minimum amount of information about a plugin including its metadata
    public class DisabledPlugin
    {
        private readonly String filePath;
        private PluginInfo info;
        private DeviceType supportedDevices = (DeviceType)uint.MaxValue; // Assume all by default (util we find the metadata)

        public String FilePath => this.filePath;
        public String Name => this.Info.Name;
        public PluginInfo Info { get => this.info; private set => this.info = value; }
        public DeviceType SupportedDevices { get => this.supportedDevices; protected set => this.supportedDevices = value; }

        /// <summary>
        /// Private, so instances come only from Load.
        /// </summary>
        private DisabledPlugin(String filePath, PluginInfo info)
        {
            this.filePath = filePath;
            this.Info = info;
        }

        /// <summary>
        /// Returns null instead of throwing when the file's details cannot be read, so callers must
        /// check the result.
        /// </summary>
        public static DisabledPlugin Load(String pluginFilePath)
        {
            try
            {
                if (TryLoadMetadata(pluginFilePath, out PluginInfo info))
                {
                    return new DisabledPlugin(pluginFilePath, info);
                }

                //------------------------------------------------------------------
                // Guess the metadata from the plugin file

                var name = Path.GetFileNameWithoutExtension(pluginFilePath).Replace(".lplug4", "");
                info = new()
                {
                    Name = name,
                    DisplayName = name.MakeDisplayName(),
                    Version = FileVersionInfo.GetVersionInfo(pluginFilePath).ProductVersion,
                };
                return new DisabledPlugin(pluginFilePath, info);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Error while loading the disabled plugin metadata");
                return null;
            }
        }

        private static Boolean TryLoadMetadata(String pluginFilePath, out PluginInfo info)
        {
            info = null;
            return false;
        }

        /// <summary>
        /// Finds the plugin configuration file inside the given assembly and parses it as XML. A
        /// missing file or a failed parse returns false and leaves info null.
        /// </summary>
        private static Boolean TryLoadPluginConfiguration2(Assembly pluginAssembly, out PluginInfo info)
        {
            info = null;

            String filePath = pluginAssembly.FindFile(Files.PluginFileName);
            if (String.IsNullOrEmpty(filePath))
            {
                return false;
            }

            var pluginConfig = pluginAssembly.ReadTextFile(filePath);
            var manifestHelper = new PluginConfiguration2();
            if (!manifestHelper.LoadXml(pluginConfig))
            {
                return false;
            }

            info = manifestHelper.PluginInfo;
            return true;
        }
    }
    #endregion

    #region PluginLoadedEventArgs

    public class PluginLoadedEventArgs : PluginEventArgs
    {
        public PluginLoadedEventArgs(String pluginName)
            : base(pluginName)
        {
        }
    }

    #endregion

    #region PluginUnloadedEventArgs

    public class PluginUnloadedEventArgs : PluginEventArgs
    {
        public PluginUnloadedEventArgs(String pluginName)
            : base(pluginName)
        {
        }
    }

    #endregion

    //#####################################################################################
}
