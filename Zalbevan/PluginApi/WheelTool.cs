namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    public class WheelToolDrawRequestEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The tool asks its device to run an action (turned by ValueDiff for an adjustment).
    /// </summary>
    public class WheelToolExecuteRequestEventArgs : EventArgs
    {
        public WheelToolExecuteRequestEventArgs(String actionName, Int32 valueDiff)
        {
            this.ActionName = actionName;
            this.ValueDiff = valueDiff;
        }

        public String ActionName { get; }

        public Int32 ValueDiff { get; }
    }

    public class WheelToolVibrateRequestEventArgs : EventArgs
    {
        public WheelToolVibrateRequestEventArgs(Int32 waveformIndex) => this.WaveformIndex = waveformIndex;

        public Int32 WaveformIndex { get; }
    }

    /// <summary>
    /// A tool shown on a device's wheel (round touch display): it draws the wheel's image, takes
    /// the wheel's turns and touches, and asks the device to redraw, run actions or vibrate. A
    /// wheel page names its tool by template name and gives it parameters.
    /// </summary>
    public abstract class WheelTool
    {
        private readonly Object _lock = new Object();

        private StringDictionaryNoCase _parameters = new StringDictionaryNoCase();

        private Func<String, PluginAction> _getAction;

        private Func<String, PluginImageSize, BitmapImage> _getActionImage;

        private Func<String, PluginImageSize, String> _getActionImageString;

        private Boolean _isStarted;

        protected WheelTool(String templateDisplayName, String templateGroupName)
        {
            this.TemplateName = this.GetType().Name;
            this.TemplateDisplayName = String.IsNullOrEmpty(templateDisplayName) ? this.TemplateName : templateDisplayName;
            this.TemplateGroupName = templateGroupName;
        }

        public event EventHandler<WheelToolDrawRequestEventArgs> DrawRequest;

        public event EventHandler<WheelToolExecuteRequestEventArgs> ExecuteRequest;

        public event EventHandler<WheelToolVibrateRequestEventArgs> VibrateRequest;

        public String TemplateName { get; }

        public String TemplateDisplayName { get; }

        public String TemplateGroupName { get; }

        /// <summary>
        /// Whether the user sets parameters for the tool.
        /// </summary>
        public virtual Boolean IsConfigurable => false;

        /// <summary>
        /// Whether the wheel stays on this tool when it starts (flicks do not change the page).
        /// </summary>
        public virtual Boolean LockOnStart => false;

        protected INativeApi NativeApi { get; private set; }

        protected Plugin Plugin { get; private set; }

        /// <summary>
        /// What shows the tool (the device's state).
        /// </summary>
        protected Object Owner { get; private set; }

        public Boolean IsStarted => this._isStarted;

        /// <summary>
        /// Gives the tool what it works with; called once before it starts.
        /// </summary>
        public void Init(INativeApi nativeApi, Plugin plugin, Object owner, IDictionary<String, String> parameters)
        {
            this.NativeApi = nativeApi;
            this.Plugin = plugin;
            this.Owner = owner;
            this.UpdateParameters(parameters);
        }

        /// <summary>
        /// Gives the tool the service's lookups of actions and their images by name.
        /// </summary>
        public void SetActions(Func<String, PluginAction> getAction, Func<String, PluginImageSize, BitmapImage> getActionImage, Func<String, PluginImageSize, String> getActionImageString)
        {
            this._getAction = getAction;
            this._getActionImage = getActionImage;
            this._getActionImageString = getActionImageString;
        }

        public void UpdateParameters(IDictionary<String, String> parameters)
        {
            var copy = new StringDictionaryNoCase();
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    copy[parameter.Key] = parameter.Value;
                }
            }

            lock (this._lock)
            {
                this._parameters = copy;
            }

            if (this._isStarted)
            {
                this.Draw();
            }
        }

        public StringDictionaryNoCase GetParameters()
        {
            lock (this._lock)
            {
                var copy = new StringDictionaryNoCase();
                foreach (var parameter in this._parameters)
                {
                    copy[parameter.Key] = parameter.Value;
                }

                return copy;
            }
        }

        public void Start()
        {
            if (this._isStarted)
            {
                return;
            }

            this._isStarted = true;
            this.OnStart();
            this.Draw();
        }

        public void Stop()
        {
            if (!this._isStarted)
            {
                return;
            }

            this._isStarted = false;
            this.OnStop();
        }

        /// <summary>
        /// The wheel's image now.
        /// </summary>
        public BitmapImage GetImage() => this.CreateImage();

        /// <summary>
        /// An image that shows what the tool looks like, for choosing it (drawn without a device).
        /// </summary>
        public BitmapImage GetDemoImage(INativeApi nativeApi, Plugin plugin)
        {
            this.NativeApi ??= nativeApi;
            this.Plugin ??= plugin;
            return this.CreateImage();
        }

        public virtual Boolean ProcessEncoderEvent(DeviceEncoderEvent encoderEvent) => false;

        public virtual Boolean ProcessTouchEvent(DeviceTouchEvent touchEvent) => false;

        /// <summary>
        /// Asks the device to draw the wheel again.
        /// </summary>
        protected void Draw() => this.DrawRequest?.Invoke(this, new WheelToolDrawRequestEventArgs());

        protected void ExecuteAction(String actionName, Int32 valueDiff = 0) => this.ExecuteRequest?.Invoke(this, new WheelToolExecuteRequestEventArgs(actionName, valueDiff));

        protected void Vibrate(Int32 waveformIndex) => this.VibrateRequest?.Invoke(this, new WheelToolVibrateRequestEventArgs(waveformIndex));

        protected String GetParameter(String name)
        {
            lock (this._lock)
            {
                return this._parameters.TryGetValue(name, out var value) ? value : null;
            }
        }

        protected PluginAction GetAction(String actionName) => this._getAction?.Invoke(actionName);

        protected BitmapImage GetActionImage(String actionName, PluginImageSize imageSize) => this._getActionImage?.Invoke(actionName, imageSize);

        protected abstract BitmapImage CreateImage();

        protected virtual void OnStart()
        {
        }

        protected virtual void OnStop()
        {
        }
    }
}
