/*
 * Queues outgoing device traffic on a background worker so callers never talk to the device
 * directly. Send and SendAndReceive queue numbered binary requests. DrawDisplay queues display
 * updates that replace a still-pending update for the same display and rectangle. RequestHandler
 * runs each request in queue order, passing binary messages to the device's flash state and images
 * to the message sender. A lock on messageSender guards isConnected, the sequence counter and
 * enqueueing. Replies travel back through responseCache, keyed by sequence number, with readyEvent
 * waking callers that wait.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading;
    using System.Runtime.InteropServices;

    public partial class Zalbevan2Device : DeviceInfo, IDisposable
    {
        private partial class MessageTransport
        {
            /// <summary>
            /// Records which kind a request is; RequestHandler picks its path from the request's
            /// class rather than from this value.
            /// </summary>
            private enum RequestKind
            {
                Control,
                Binary,
                Display,
            }

            private abstract class Request
            {
                /// <summary>
                /// Assigned from the transport's counter when queued; SendAndReceive uses it to
                /// find its own reply in responseCache.
                /// </summary>
                private int sequenceNumber;
                /// <summary>
                /// Set true only by SendAndReceive, so the handler stores a reply only for callers
                /// that wait for one.
                /// </summary>
                private bool requiresResponse;

                private readonly RequestKind requestType;
                /// <summary>
                /// For binary requests this is passed to the flash state's SendMessage as its
                /// timeout.
                /// </summary>
                private readonly int timeout;

                public int SequenceNumber { get => this.sequenceNumber; set => this.sequenceNumber = value; }
                public bool RequiresResponse { get => this.requiresResponse; set => this.requiresResponse = value; }
                public RequestKind Type => this.requestType;
                public int Timeout => this.timeout;

                public Request(RequestKind type, int timeout)
                {
                    this.requestType = type;
                    this.timeout = timeout;
                }
            }

            /// <summary>
            /// Raw message handed unchanged to the device's flash state when the queue reaches it.
            /// </summary>
            private class BinaryRequest : Request
            {
                private readonly byte[] binaryMessage;

                public byte[] BinaryMessage => this.binaryMessage;

                public BinaryRequest(byte[] binaryMessage, int timeout)
                    : base(RequestKind.Binary, timeout)
                {
                    this.binaryMessage = binaryMessage;
                }
            }

            /// <summary>
            /// Image update for one display; x, y, width, height and rect stay zero unless the
            /// rectangle constructor is used.
            /// </summary>
            private class DisplayRequest : Request
            {
                private readonly Zalbevan2DeviceDisplayType displayType;
                private readonly byte[] imageBytes;
                private readonly bool partialDraw;
                private readonly int x;
                private readonly int y;
                private readonly int width;
                private readonly int height;
                /// <summary>
                /// Packs the rectangle into one number so pending draws can be matched with a
                /// single comparison.
                /// </summary>
                private readonly long rect;

                public Zalbevan2DeviceDisplayType DisplayType => this.displayType;
                public byte[] ImageBytes => this.imageBytes;
                public bool PartialDraw => this.partialDraw;
                public int X => this.x;
                public int Y => this.y;
                public int Width => this.width;
                public int Height => this.height;
                public long Rect => this.rect;

                /// <summary>
                /// Full-display form with a fixed 250 ms timeout; the zero rectangle fields are
                /// later read as the full display size.
                /// </summary>
                public DisplayRequest(Zalbevan2DeviceDisplayType displayType, byte[] image)
                    : base(RequestKind.Display, 250)
                {
                    this.displayType = displayType;
                    this.imageBytes = image;
                    this.partialDraw = false;
                }

                public DisplayRequest(Zalbevan2DeviceDisplayType displayType, byte[] image, int x, int y, int width, int height)
                    : this(displayType, image)
                {
                    this.partialDraw = true;
                    this.x = x;
                    this.y = y;
                    this.width = width;
                    this.height = height;
                    // x starts at bit 48, y at bit 35, width at bit 27 and height at bit 0; for
                    // example x=0, y=0, width=60, height=60 gives 60*2^27+60 = 8053063740. Draws
                    // with equal coordinates get equal Rect values.
                    this.rect = ((long)x << 48) | ((long)y << 35) | ((long)width << 27) | (long)height;
                }
            }

            /// <summary>
            /// Must run before requests are queued. It wires the message sender to Send and to the
            /// flash state's SendMessage, then creates and starts the worker queue, and only after
            /// that marks the transport connected under the lock.
            /// </summary>
            public void Start(Zalbevan2Device zalbevanDevice)
            {
                this.device = zalbevanDevice;
                this.label = this.device.DeviceId + ".Message";
                this.messageSender.SetActions(this.Send, this.device.flashState.SendMessage);
                this.commandQueue = new BackgroundQueueEx<Request>(this.RequestHandler, "Message." + this.device.DeviceId);
                this.commandQueue.Start();
                lock (this.messageSender)
                {
                    this.isConnected = true;
                }
            }

            /// <summary>
            /// Marks the transport disconnected first, so requests still queued or newly added are
            /// dropped. It then stops and discards the worker queue and any unclaimed replies; a
            /// later Start builds a fresh queue.
            /// </summary>
            public void Stop()
            {
                lock (this.messageSender)
                {
                    this.isConnected = false;
                }
                this.commandQueue?.Stop();
                this.commandQueue?.Clear();
                this.commandQueue = null;
                this.responseCache.Clear();
            }

            /// <summary>
            /// Drops pending requests but leaves the transport connected. A SendAndReceive caller
            /// whose request is dropped gets no reply and ends by timeout or the connection signal.
            /// </summary>
            public void Clear()
            {
                if (this.commandQueue == null)
                {
                    return;
                }
                lock (this.messageSender)
                {
                    Tracer.Verbose("Request queue cleared");
                    this.commandQueue.Clear();
                    return;
                }
            }

            /// <summary>
            /// Fire-and-forget: the handler discards the device reply, and a rejected message is
            /// silently ignored.
            /// </summary>
            public void Send(byte[] binaryMessage, int timeout = ResponseTimeoutMs)
            {
                this.AddRequest(binaryMessage, timeout);
            }

            /// <summary>
            /// Returns null if the message is rejected, the transport is not running, the
            /// connection signal fires, or no signal arrives within one wait of the timeout.
            /// </summary>
            public byte[] SendAndReceive(byte[] binaryMessage, int timeout = ResponseTimeoutMs)
            {
                Request request;
                byte[] response;

                // Reset before queuing so a signal left from an earlier reply does not count as
                // the wake-up for this request.
                this.readyEvent.Reset();

                lock (this.messageSender)
                {
                    request = this.AddRequest(binaryMessage, timeout);
                    if (request == null)
                    {
                        return null;
                    }
                    // Set while still holding the lock. The handler takes the same lock before it
                    // looks at a request, so it cannot process this one before the flag is set.
                    request.RequiresResponse = true;
                }

                var sequenceNumber = request.SequenceNumber;

                // Index 0 is the device connection signal and index 1 the reply event, matching
                // the switch cases below.
                WaitHandle[] handles = new WaitHandle[2] { this.device.connectionSignal, this.readyEvent };
                int signalIndex;
                // The event is shared by every reply, so waking only means some reply arrived. The
                // loop waits again until the entry for this sequence number is in the cache, and
                // it removes that entry when it finds it.
                do
                {
                    // Each wait lasts up to the timeout argument, which also goes to the device
                    // call and the error text, and at least 500 ms, so a send with a zero timeout
                    // still waits for the queue to pass it to the device.
                    signalIndex = WaitHandle.WaitAny(handles, Math.Max(timeout, 500));
                    switch (signalIndex)
                    {
                        case 0:
                            Tracer.Trace($"Pipe disconnected during SendAndReceive, id: {
                                this.label}, sn: {sequenceNumber}");
                            return null;

                        case 1:
                            break;

                        case WaitHandle.WaitTimeout:
                            // Each timeout is also reported as an error event on the device.
                            this.device.RaiseErrorEvent(
                                    $"SendAndReceive timeout, handled in thread: {
                                    this.label}, sn: {sequenceNumber}, timeout: {timeout}");
                            return null;
                    }
                } while (!this.responseCache.TryRemove(sequenceNumber, out response));

                return response;
            }

            private Request AddRequest(byte[] binaryMessage, int timeout = ResponseTimeoutMs)
            {
                // Messages under 13 bytes are refused with an error event and never reach the
                // queue.
                if (binaryMessage.Length < 13)
                {
                    this.device.RaiseErrorEvent($"Zalbevan device.Send: Sending small messages not allowed ({
                        this.label})");
                    return null;
                }
                // No queue means Start has not run or Stop has run; this returns null without an
                // error event.
                if (this.commandQueue == null)
                {
                    return null;
                }
                lock (this.messageSender)
                {
                    Tracer.Trace("Zalbevan device.Send: sendMessageQueue enqueue");
                    // Checked under the lock so a concurrent Stop cannot fall between this check
                    // and the enqueue.
                    if (!this.isConnected)
                    {
                        return null;
                    }
                    var request = new BinaryRequest(binaryMessage, timeout);
                    // Incremented under the lock, so each queued request gets a distinct number.
                    request.SequenceNumber = ++this.sequence;
                    this.commandQueue.Enqueue(request);

                    Tracer.Verbose($"Zalbevan device.Send: sendMessageQueue enqueued {
                        request.SequenceNumber}");
                    return request;
                }
            }

            /// <summary>
            /// Queues a partial or full draw, returning quietly when disconnected.
            /// </summary>
            public void DrawDisplay(Zalbevan2DeviceDisplayType displayType, byte[] image, int x, int y, int width, int height)
            {
                Request request;

                lock (this.messageSender)
                {
                    Tracer.Trace("Zalbevan device.DrawDisplay: sendMessageQueue");
                    if (!this.isConnected)
                    {
                        return;
                    }
                    var drawDisplayRequest = new DisplayRequest(displayType, image, x, y, width, height);
                    request = drawDisplayRequest;

                    // NOTE: this will remove old partial draw requests if they don't make it in time
                    this.commandQueue.RemoveAndEnqueue(request,
                        (Request x) => x is DisplayRequest y && y.DisplayType == displayType && y.Rect == drawDisplayRequest.Rect);

                    Tracer.Verbose($"Zalbevan device.DrawDisplay: sendMessageQueue enqueued {
                        displayType} {width}*{height}, Rect = {x},{y},{width},{height}");
                }
            }

            #region Message Thread
            /// <summary>
            /// Runs on the queue's worker for each request in order, and skips requests once Stop
            /// has run. The lock is released before the device call, so callers can keep queuing
            /// during slow I/O.
            /// </summary>
            private void RequestHandler(Request request)
            {
                lock (this.messageSender)
                {
                    Tracer.Trace("sendMessageThread");
                    if (!this.isConnected)
                    {
                        return;
                    }
                }

                if (request is BinaryRequest rawMessageRequest)
                {
                    var response = this.device.flashState.SendMessage(rawMessageRequest.BinaryMessage, rawMessageRequest.Timeout);

                    if (request.RequiresResponse)
                    {
                        // The reply is stored under its sequence number, whatever SendMessage
                        // returned, before the event fires, so the waiter finds it on waking.
                        this.responseCache.TryAdd(request.SequenceNumber, response);
                        this.readyEvent.Set();
                    }
                    return;
                }
                else if (request is DisplayRequest drawDisplayRequest)
                {
                    this.DrawDisplay(drawDisplayRequest);
                    return;
                }
            }

            private void DrawDisplay(DisplayRequest drawDisplayRequest)
            {
                // Exceptions end here as a logged warning instead of propagating into the queue's
                // worker.
                try {
                var bytes = drawDisplayRequest.ImageBytes;
                var displayType = drawDisplayRequest.DisplayType;
                var x = drawDisplayRequest.X;
                var y = drawDisplayRequest.Y;
                var width = drawDisplayRequest.Width;
                var height = drawDisplayRequest.Height;
                // A zero width or height means the whole display, so both sizes come from the
                // display type.
                if (drawDisplayRequest.Width == 0 || drawDisplayRequest.Height == 0)
                {
                    width = displayType.GetWidth();
                    height = displayType.GetHeight();
                }
                byte[] Compress(byte[] data)
                {
                    using var compressIntoMs = new MemoryStream();
                    using (var compressionStream = new DeflateStream(compressIntoMs, CompressionMode.Compress, leaveOpen: false))
                    {
                        compressionStream.Write(data, 0, data.Length);
                    }
                    return compressIntoMs.ToArray();
                }

                // In direct full-draw mode these three targets become regions of the Center
                // display, and the x from the request is replaced: for example, Widget1 draws at x
                // = 360 and Widget5 at x = 720.
                if (this.device.IsDirectFullDraw)
                {
                    switch (displayType)
                    {
                        case Zalbevan2DeviceDisplayType.LeftCenterRight:
                            displayType = Zalbevan2DeviceDisplayType.Center;
                            x = 0;
                            break;

                        case Zalbevan2DeviceDisplayType.Widget1:
                            displayType = Zalbevan2DeviceDisplayType.Center;
                            x = 360;
                            break;

                        case Zalbevan2DeviceDisplayType.Widget5:
                            displayType = Zalbevan2DeviceDisplayType.Center;
                            x = 720;
                            break;
                    }
                }

                // Center, Left, Right and Widget6 only receive the image data; DrawDisplay is not
                // called for them here.
                if (displayType == Zalbevan2DeviceDisplayType.Center ||
                    displayType == Zalbevan2DeviceDisplayType.Left)
                {
                    this.messageSender.UpdateImage(displayType, 0, x, y, width, height, bytes);
                }
                else if (displayType == Zalbevan2DeviceDisplayType.Right ||
                    displayType == Zalbevan2DeviceDisplayType.Widget6)
                {
                    this.messageSender.UpdateImage(displayType, 0, x, y, width, height, bytes);
                }
                else if (this.device.IsDirectDraw)
                {
                    this.messageSender.UpdateImage(displayType, 0, x, y, width, height, bytes);
                    this.messageSender.DrawDisplay(displayType, 0);
                }
                else
                {
                    // Otherwise images are stored on the device under the MD5 of the raw bytes.
                    // Showing an already stored copy first means a repeated image needs no upload.
                    var hash = this.device.md5Hasher.ComputeHash(bytes);

                    if (this.messageSender.DrawMemoryImage(displayType, hash))
                    {
                        return;
                    }

                    // For an image not yet stored, a deflated copy tagged with the hash is
                    // uploaded and then drawn. If either step fails, the code falls back to
                    // sending the raw pixels and drawing them.
                    var compressedBytes = Compress(bytes);
                    if (this.messageSender.UploadMemoryImage(displayType, width, height, hash, compressedBytes))
                    {
                        if (this.messageSender.DrawMemoryImage(displayType, hash))
                        {
                            return;
                        }
                        Tracer.Warning($"DrawMemoryImage failed after upload {
                            displayType}, forcing full draw");
                        this.messageSender.UpdateImage(displayType, 0, x, y, width, height, bytes);
                        this.messageSender.DrawDisplay(displayType, 0);
                        return;
                    }

                    Tracer.Warning($"UploadMemoryImage failed {
                        displayType}, forcing full draw");
                    this.messageSender.UpdateImage(displayType, 0, x, y, width, height, bytes);
                    this.messageSender.DrawDisplay(displayType, 0);
                }
                }
                catch (Exception ex) { Tracer.Warning(ex, "DrawDisplay exception"); }
            }
            #endregion

            /// <summary>
            /// Produces raw deflate data without zlib or gzip framing, the same encoding used for
            /// memory image uploads in the handler.
            /// </summary>
            internal static byte[] DeflateBytes(byte[] data)
            {
                var compressIntoMs = new MemoryStream();
                using (var compressionStream = new DeflateStream(compressIntoMs, CompressionMode.Compress, leaveOpen: false))
                {
                    compressionStream.Write(data, 0, data.Length);
                }
                return compressIntoMs.ToArray();
            }
        }

        /// <summary>
        /// Holds one register write. WriteRegister sends it and, only on success, caches the value
        /// read back from the device, which can differ from Value, under the register number.
        /// </summary>
        private sealed class ConfigRegisterWriter
        {
            public Zalbevan2Device Device;
            public byte Register;
            public uint Value;

            internal void WriteRegister()
            {
                if (this.Device.MessageSender.WriteConfigurationRegister(this.Register, this.Value, out uint readValue))
                {
                    this.Device.configRegisters[this.Register] = readValue;
                }
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct Packet
        {
            public DeviceRawDataEventArgs RawArgs;
        }
    }
}
