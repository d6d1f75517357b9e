// Part of the stand-in for the extended family's device wrapper (Agent3): see Program.cs.

namespace Zalbevan7Agent
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Newtonsoft.Json.Linq;

    using SkiaSharp;

    using Zalbevan;

    /// <summary>
    /// The wrapper's side of channel zalbevan7_devices with one stand-in Zalbevan70: it announces
    /// itself (WrapperStarted), presents the device when the service wakes it and takes it away when
    /// the service sleeps, answers the device requests, keeps the images the service draws and sends
    /// the presses dropped into its input folder.
    /// </summary>
    public sealed class AgentClient : ZalbevanMessageSimpleClient
    {
        public const String Channel = "zalbevan7_devices";

        public const String DeviceId = "Zalbevan70-StandIn";

        /// <summary>The Zalbevan70's product id, by which the service knows the kind of device.</summary>
        public const Int32 ProductId = 0x4004;

        /// <summary>
        /// The screen is a strip of 480 x 116 pixels (the service's draw engine draws on such a canvas, with
        /// 116-pixel key images): keys 1 to 4 show on it, each in the middle of a quarter of the strip;
        /// keys 5 to 9 have no screen.
        /// </summary>
        private const Int32 ScreenWidth = 480;

        private const Int32 ScreenHeight = 116;

        private const Int32 KeySize = 116;

        private const Int32 ScreenKeys = 4;

        private const Int32 Keys = 9;

        private const Int32 Streaming = 160;

        private const Int32 Standby = 161;

        /// <summary>The firmware-update (DFU) mode the service reads as such (DFU_PINGED_CRADLE_MODE).</summary>
        private const Int32 DfuMode = 167;

        private readonly Object _lock = new Object();

        private readonly String _inputDirectory;

        private readonly String _outputDirectory;

        private Timer _inputTimer;

        private Boolean _isConnected;

        private Int32 _state = Standby;

        private Int32 _brightness = 100;

        private Int32 _imageCount;

        /// <summary>The device's screen as drawn so far (black at the start).</summary>
        private readonly SKBitmap _screen = new SKBitmap(ScreenWidth, ScreenHeight);

        public AgentClient()
        {
            var directory = Path.Combine(Helpers.GetZalbevanTempDirectory(), "Zalbevan7Agent");
            this._inputDirectory = Path.Combine(directory, "in");
            this._outputDirectory = Path.Combine(directory, "out");
            this.ChannelName = Channel;
            this._screen.Erase(SKColors.Black);
        }

        /// <summary>Raised when the service asks the wrapper to stop or goes away.</summary>
        public event EventHandler Stopped;

        public Boolean Start()
        {
            Directory.CreateDirectory(this._inputDirectory);
            Directory.CreateDirectory(this._outputDirectory);
            if (!this.Connect(global::EvteFen.ServiceStrings.MessageServerName, "Agent3"))
            {
                return false;
            }

            this.SendMessage(new ZalbevanMessageEvent("WrapperStarted"));
            this._inputTimer = new Timer(_ => this.ReadInput(), null, 200, 200);
            return true;
        }

        public override void Dispose()
        {
            this._inputTimer?.Dispose();
            base.Dispose();
        }

        protected override Boolean TryPreProcessRequest(ZalbevanMessageRequest request, out Object response)
        {
            response = null;
            switch (request.Name)
            {
                case "WakeUp":
                    this.ConnectDevice();
                    return true;

                case "GoSleep":
                    this.DisconnectDevice();
                    return true;

                case "Stop":
                    this.DisconnectDevice();
                    this.Stopped?.Invoke(this, EventArgs.Empty);
                    return true;

                case "IsDevioLoggingEnabled":
                    response = Answer(request, "enabled", "false");
                    return true;

                case "EnableDevioLogging":
                    return true;
            }

            if (!String.Equals(request.GetParameterString("id"), DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                throw new ZalbevanException($"No device '{request.GetParameterString("id")}'", ZalbevanErrorCodes.NotSupported);
            }

            switch (request.Name)
            {
                case "GetDeviceInfo":
                    response = CreateDeviceInfo();
                    return true;

                case "GetDeviceState":
                    response = Answer(request, "state", $"{this._state}");
                    return true;

                case "SetDeviceState":
                    // In DFU mode the device runs its boot loader, which streams nothing.
                    if (this._state == DfuMode)
                    {
                        throw new ZalbevanException("The device is in DFU mode", ZalbevanErrorCodes.InvalidState);
                    }

                    this.SetState(request.GetRequiredParameterInt32("state"));
                    return true;

                case "EnterDfuMode":
                    this.SetState(DfuMode);
                    return true;

                case "ExitDfuMode":
                    if (this._state == DfuMode)
                    {
                        this.SetState(Standby);
                    }

                    return true;

                case "GetBrightness":
                    response = Answer(request, "brightness", $"{this._brightness}");
                    return true;

                case "SetBrightness":
                    this._brightness = request.GetRequiredParameterInt32("brightness");
                    return true;

                case "SetDisplayImage":
                    this.SaveImage(request);
                    return true;

                case "ClearScreen":
                case "StartKeepAlive":
                case "StopKeepAlive":
                case "ForceDeviceReset":
                case "StartAuthentificationSession":
                case "EndAuthentificationSession":
                    return true;
            }

            return false;
        }

        protected override void OnClientDisconnected(String clientId)
        {
            base.OnClientDisconnected(clientId);
            this.Stopped?.Invoke(this, EventArgs.Empty);
        }

        private static ZalbevanMessageResponse Answer(ZalbevanMessageRequest request, String name, String value)
        {
            var response = new ZalbevanMessageResponse(request, null);
            response.Parameters[name] = value;
            return response;
        }

        private static Object CreateDeviceInfo()
        {
            var keys = Enumerable.Range(0, ScreenKeys)
                .Select(i => new { Shape = "Rectangle", Location = new { X = i * ScreenWidth / ScreenKeys + (ScreenWidth / ScreenKeys - KeySize) / 2, Y = 0, Width = KeySize, Height = KeySize } })
                .ToArray();
            return new
            {
                DeviceId,
                Pid = ProductId,
                DisplayName = "Zalbevan70 (stand-in)",
                SerialNumber = "STANDIN0001",
                FirmwareVersion = "1.0.0",
                MaxImageFps = 30,
                MaxImageSize = ScreenWidth * ScreenHeight * 4,
                DisplayArea = new { Shape = "Rectangle", Location = new { X = 0, Y = 0, Width = ScreenWidth, Height = ScreenHeight } },
                ButtonsAreas = keys,
                KeepAliveTimeoutMin = 5,
                KeepAliveTimeoutMax = 300,
                ImageWidth = ScreenWidth,
                ImageHeight = ScreenHeight,
            };
        }

        private void ConnectDevice()
        {
            lock (this._lock)
            {
                if (this._isConnected)
                {
                    return;
                }

                this._isConnected = true;
            }

            // A file "dfu" in the input folder: the device comes up in DFU mode, as after an interrupted firmware update.
            var dfuFile = Path.Combine(this._inputDirectory, "dfu");
            if (File.Exists(dfuFile))
            {
                File.Delete(dfuFile);
                this._state = DfuMode;
            }

            this.SendMessage(new ZalbevanMessageEvent("DeviceConnected", CreateDeviceInfo()));
        }

        private void DisconnectDevice()
        {
            lock (this._lock)
            {
                if (!this._isConnected)
                {
                    return;
                }

                this._isConnected = false;
            }

            this.SendDeviceEvent("DeviceDisconnected");
        }

        private void SetState(Int32 state)
        {
            var oldState = this._state;
            this._state = state;
            var message = new ZalbevanMessageEvent("DeviceStateChanged");
            message.Parameters["id"] = DeviceId;
            message.Parameters["oldState"] = $"{oldState}";
            message.Parameters["state"] = $"{state}";
            this.SendMessage(message);
        }

        private void SaveImage(ZalbevanMessageRequest request)
        {
            var data = request.Data as JObject ?? (request.Data == null ? null : JObject.FromObject(request.Data));
            var image = data?.Value<String>("Image") ?? data?.Value<String>("image");
            if (String.IsNullOrEmpty(image))
            {
                return;
            }

            lock (this._lock)
            {
                this.Draw(data.Value<Int32>("X"), data.Value<Int32>("Y"), data.Value<Int32>("Width"), data.Value<Int32>("Height"), data.Value<String>("ImageFormat"), Convert.FromBase64String(image));
                using (var png = this._screen.Encode(SKEncodedImageFormat.Png, 100))
                {
                    this.WriteOutput("screen.png", png.ToArray());
                }

                this.WriteOutput("images", Encoding.ASCII.GetBytes($"{++this._imageCount}"));
            }
        }

        /// <summary>
        /// Puts an image at its place on the screen: raw pixels row by row (Bgr888: bytes B, G, R; Bgr565: 16-bit
        /// little-endian, blue in the high bits), or an encoded image (PNG, JPEG) drawn into the area.
        /// </summary>
        private void Draw(Int32 x, Int32 y, Int32 width, Int32 height, String format, Byte[] bytes)
        {
            var pixelSize = format == "Bgr565" ? 2 : 3;
            if (bytes.Length != width * height * pixelSize)
            {
                using var decoded = SKBitmap.Decode(bytes);
                using var canvas = new SKCanvas(this._screen);
                if (decoded != null)
                {
                    canvas.DrawBitmap(decoded, new SKRect(x, y, x + width, y + height));
                }

                return;
            }

            for (var row = 0; row < height; row++)
            {
                for (var column = 0; column < width; column++)
                {
                    var i = (row * width + column) * pixelSize;
                    var value = pixelSize == 2 ? bytes[i] | bytes[i + 1] << 8 : 0;
                    var color = pixelSize == 3
                        ? new SKColor(bytes[i + 2], bytes[i + 1], bytes[i])
                        : new SKColor((Byte)((value & 0x1F) << 3), (Byte)((value >> 5 & 0x3F) << 2), (Byte)((value >> 11) << 3));
                    if (x + column < this._screen.Width && y + row < this._screen.Height)
                    {
                        this._screen.SetPixel(x + column, y + row, color);
                    }
                }
            }
        }

        /// <summary>The file appears whole: a reader never sees it half written.</summary>
        private void WriteOutput(String name, Byte[] data)
        {
            var path = Path.Combine(this._outputDirectory, name);
            File.WriteAllBytes(path + ".part", data);
            File.Move(path + ".part", path, true);
        }

        /// <summary>A file press-N (N = 1 to 9) in the input folder is a click of key N.</summary>
        private void ReadInput()
        {
            String[] files;
            try
            {
                files = Directory.GetFiles(this._inputDirectory, "press-*");
            }
            catch (IOException)
            {
                return;
            }

            foreach (var file in files)
            {
                File.Delete(file);
                if (this._isConnected && Int32.TryParse(Path.GetFileName(file).Substring("press-".Length), out var key) && key >= 1 && key <= Keys)
                {
                    this.SendDeviceEvent("ButtonPressed", key);

                    // The key is held a moment, as a finger holds it: the service hands each event on by itself,
                    // and a release sent at once could overtake the press (the key then stays drawn as pressed).
                    Task.Delay(100).ContinueWith(_ => this.SendDeviceEvent("ButtonReleased", key));
                }
            }
        }

        private void SendDeviceEvent(String name, Int32 index = 0)
        {
            var message = new ZalbevanMessageEvent(name);
            message.Parameters["id"] = DeviceId;
            if (index > 0)
            {
                message.Parameters["index"] = $"{index}";
            }

            this.SendMessage(message);
        }
    }
}
