namespace Zalbevan.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A tool shown on the round display of a touch console's wheel: it draws itself, takes the
    /// wheel's turns and touches, and asks its owner (the device state) to redraw, to run an
    /// action or to vibrate. The service finds tools in the plugin API assembly, its own assembly
    /// and the plugins by their template name, creates them without arguments, then calls
    /// <see cref="SetActions"/> and <see cref="Init"/>.
    /// </summary>
    public abstract class WheelTool
    {
        private Dictionary<String, String> _parameters = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        private Boolean _isStarted;

        protected WheelTool(String templateName, String templateDisplayName)
        {
            this.TemplateName = templateName;
            this.TemplateDisplayName = templateDisplayName;
        }

        /// <summary>Asks the owner to draw the tool again (it calls <see cref="GetImage"/>).</summary>
        public event EventHandler<WheelToolDrawRequestEventArgs> DrawRequest;

        /// <summary>Asks the owner to run an action (an adjustment with a value change, or a command).</summary>
        public event EventHandler<WheelToolExecuteRequestEventArgs> ExecuteRequest;

        /// <summary>Asks the owner to vibrate the device.</summary>
        public event EventHandler<WheelToolVibrateRequestEventArgs> VibrateRequest;

        public String TemplateName { get; }

        public String TemplateDisplayName { get; }

        public virtual String TemplateGroupName => "";

        /// <summary>True when the tool takes parameters that the user sets when placing it.</summary>
        public virtual Boolean IsConfigurable => false;

        /// <summary>True when the wheel stays locked on this tool once it starts.</summary>
        public virtual Boolean LockOnStart => false;

        public Boolean IsStarted => this._isStarted;

        protected INativeApi NativeApi { get; private set; }

        protected Plugin Plugin { get; private set; }

        /// <summary>The device state that shows the tool (null while it only renders a preview).</summary>
        protected Object Owner { get; private set; }

        protected IReadOnlyDictionary<String, String> Parameters => this._parameters;

        protected Func<String, PluginAction> GetAction { get; private set; }

        protected Func<String, PluginImageSize, BitmapImage> GetActionImage { get; private set; }

        protected Func<String, PluginImageSize, String> GetActionImageString { get; private set; }

        public void SetActions(Func<String, PluginAction> getAction, Func<String, PluginImageSize, BitmapImage> getActionImage, Func<String, PluginImageSize, String> getActionImageString)
        {
            this.GetAction = getAction;
            this.GetActionImage = getActionImage;
            this.GetActionImageString = getActionImageString;
        }

        public void Init(INativeApi nativeApi, Plugin plugin, Object owner, IDictionary<String, String> parameters)
        {
            this.NativeApi = nativeApi;
            this.Plugin = plugin;
            this.Owner = owner;
            this.SetParameters(parameters);
            this.OnInit();
        }

        public void Start()
        {
            if (this._isStarted)
            {
                return;
            }

            this._isStarted = true;
            this.OnStart();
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

        public BitmapImage GetImage() => this.CreateImage();

        /// <summary>The image shown for the tool in the list of templates; the tool is not initialized then.</summary>
        public BitmapImage GetDemoImage(INativeApi nativeApi, Plugin plugin)
        {
            this.NativeApi ??= nativeApi;
            this.Plugin ??= plugin;
            return this.CreateDemoImage();
        }

        public Dictionary<String, String> GetParameters() => new Dictionary<String, String>(this._parameters, StringComparer.OrdinalIgnoreCase);

        /// <summary>Takes the page's new parameters and redraws if they changed.</summary>
        public void UpdateParameters(IDictionary<String, String> parameters)
        {
            var changed = parameters == null
                ? this._parameters.Count > 0
                : parameters.Count != this._parameters.Count || parameters.Any(p => !this._parameters.TryGetValue(p.Key, out var value) || value != p.Value);
            if (!changed)
            {
                return;
            }

            this.SetParameters(parameters);
            this.OnParametersChanged();
            this.Draw();
        }

        public virtual void ProcessEncoderEvent(DeviceEncoderEvent deviceEncoderEvent)
        {
        }

        public virtual void ProcessTouchEvent(DeviceTouchEvent deviceTouchEvent)
        {
        }

        protected abstract BitmapImage CreateImage();

        protected virtual BitmapImage CreateDemoImage() => this.CreateImage();

        protected virtual void OnInit()
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnParametersChanged()
        {
        }

        protected String GetParameter(String name) => this._parameters.TryGetValue(name, out var value) ? value : null;

        protected void Draw() => this.DrawRequest?.Invoke(this, new WheelToolDrawRequestEventArgs());

        protected void Execute(String actionName, Int32 valueDiff) => this.ExecuteRequest?.Invoke(this, new WheelToolExecuteRequestEventArgs(actionName, valueDiff));

        protected void Vibrate(Int32 waveformIndex) => this.VibrateRequest?.Invoke(this, new WheelToolVibrateRequestEventArgs(waveformIndex));

        private void SetParameters(IDictionary<String, String> parameters)
            => this._parameters = parameters == null
                ? new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<String, String>(parameters, StringComparer.OrdinalIgnoreCase);
    }

    public class WheelToolDrawRequestEventArgs : EventArgs
    {
    }

    public class WheelToolExecuteRequestEventArgs : EventArgs
    {
        public WheelToolExecuteRequestEventArgs(String actionName, Int32 valueDiff)
        {
            this.ActionName = actionName;
            this.ValueDiff = valueDiff;
        }

        public String ActionName { get; }

        /// <summary>The adjustment's change (wheel clicks); 0 for a command.</summary>
        public Int32 ValueDiff { get; }
    }

    public class WheelToolVibrateRequestEventArgs : EventArgs
    {
        public WheelToolVibrateRequestEventArgs(Int32 waveformIndex)
        {
            this.WaveformIndex = waveformIndex;
        }

        public Int32 WaveformIndex { get; }
    }
}
