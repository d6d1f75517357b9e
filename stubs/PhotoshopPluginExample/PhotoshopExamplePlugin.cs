// Example that plays the part of the missing Photoshop plugin (CameraRawMac's caller): its application is
// Photoshop (bundle com.adobe.Photoshop), it tells CameraRawMac when Photoshop comes to the front, and its
// Camera Raw adjustments go through CameraRawMac.
namespace Zalbevan.PhotoshopPlugin
{
    using System;

    public class PhotoshopApplication : ClientApplication
    {
        protected override String GetProcessName() => "";

        protected override String GetBundleName() => "com.adobe.Photoshop";

        internal void RaiseActivated() => this.OnApplicationActivated();
    }

    public class PhotoshopExamplePlugin : Plugin
    {
        private INativeProcessEvents _processEvents;

        public override Boolean HasNoApplication => false;

        public CameraRawMac CameraRaw { get; private set; }

        public override void Load()
        {
            this.CameraRaw = new CameraRawMac(this.ClientApplication, this.NativeApi);

            this._processEvents = this.NativeApi.GetNativeProcessEvents();
            this._processEvents.ProcessActivated += this.OnProcessActivated;
        }

        public override void Unload() => this._processEvents.ProcessActivated -= this.OnProcessActivated;

        private void OnProcessActivated(Object sender, NativeProcessEventArgs e)
        {
            if (Array.Exists(this.ClientApplication.GetProcessOrBundleNames(), name => name.EqualsNoCase(e.ProcessName)))
            {
                ((PhotoshopApplication)this.ClientApplication).RaiseActivated();
            }
        }
    }
}
