/*
 * Runs all traffic to one device through a single background queue, so commands and display
 * updates execute one at a time on the queue's worker. Callers enqueue binary commands with Send
 * or SendAndReceive and image updates with DrawDisplay. RequestHandler takes each request and
 * either passes its bytes to the flash controller's SendMessage or renders the image through the
 * message sender. SendAndReceive blocks until the handler stores the reply under the request's
 * sequence number and signals an event, or until the device's ready event or a timeout ends the
 * wait. The messageSender instance is also the lock guarding isRunning, the sequence counter and
 * queue changes; Start must run before any request is accepted, and Stop refuses further requests
 * and clears the queue and stored replies.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public partial class Zalbevan2Device : DeviceInfo, IDisposable
    {
        private class DeviceChannel
        {
            /// <summary>
            /// Timeout handed to the flash controller with each request unless the caller passes
            /// another.
            /// </summary>
            private const Int32 defaultTimeout = 2500;

            /// <summary>
            /// Milliseconds that each WaitAny call in SendAndReceive waits for a reply or the
            /// device ready event before it gives up and raises an error.
            /// </summary>
            private const Int32 startTimeout = 30000;

            private Zalbevan2Device device;
            private String deviceLabel;
            private BackgroundQueueEx<DeviceRequest> requestQueue;
            private readonly Zalbevan2DeviceMessageSender messageSender;
            /// <summary>
            /// Replies keyed by sequence number. RequestHandler adds one only for requests flagged
            /// RequiresResponse, and the waiting SendAndReceive removes it.
            /// </summary>
            private readonly ConcurrentDictionary<Int32, Byte[]> responses;
            /// <summary>
            /// Manual-reset event set after any reply is stored. Every waiter shares it, so each
            /// one must recheck the dictionary for its own sequence number.
            /// </summary>
            private readonly ManualResetEvent responseReady;

            /// <summary>
            /// Incremented under the lock before each assignment, so the first request gets 1;
            /// display requests never take a number and keep 0.
            /// </summary>
            private Int32 sequenceCounter;
            private Boolean isRunning;

            public DeviceChannel()
            {
                this.messageSender = new Zalbevan2DeviceMessageSender();
                this.responses = new ConcurrentDictionary<Int32, Byte[]>();
                this.responseReady = new ManualResetEvent(false);
            }

            /// <summary>
            /// isRunning is set only after the queue exists and has started, so AddRequest and
            /// DrawDisplay reject work until the channel is fully wired.
            /// </summary>
            public void Start(Zalbevan2Device device)
            {
                this.device = device;
                this.deviceLabel = $"{this.device.DeviceId}";

                // The sender gets this channel's Send and the flash controller's SendMessage as
                // the two ways to emit its messages.
                this.messageSender.SetActions(this.Send, this.device.flashController.SendMessage);

                this.requestQueue = new BackgroundQueueEx<DeviceRequest>(this.RequestHandler, $"evteFen-CommandProcess {this.device.DeviceId}");
                this.requestQueue.Start();

                lock (this.messageSender)
                {
                    this.isRunning = true;
                }
            }

            /// <summary>
            /// The flag is cleared first, under the lock, so that new requests and any already
            /// queued are rejected before the queue is stopped, cleared and dropped. Replies no
            /// caller has claimed are also discarded.
            /// </summary>
            public void Stop()
            {
                lock (this.messageSender)
                {
                    this.isRunning = false;
                }

                this.requestQueue?.Stop();
                this.requestQueue?.Clear();
                this.requestQueue = null;
                this.responses.Clear();
            }

            /// <summary>
            /// Drops pending requests but keeps the channel running; it does nothing before Start
            /// or after Stop.
            /// </summary>
            public void Clear()
            {
                if (this.requestQueue is null)
                {
                    return;
                }

                lock (this.messageSender)
                {
                    Tracer.Verbose($"{this.deviceLabel} Clear DisplayDrawQueue");
                    this.requestQueue.Clear();
                }
            }

            /// <summary>
            /// Fire-and-forget: a message shorter than 13 bytes or a stopped channel is reported
            /// only through the error event or trace, and the message is not sent.
            /// </summary>
            public void Send(Byte[] binaryMessage, Int32 timeout = defaultTimeout)
            {
                this.AddRequest(binaryMessage, timeout);
            }

            /// <summary>
            /// Returns the reply bytes, or null if the message is shorter than 13 bytes, the
            /// channel is not running, the device ready event fires, or startTimeout passes without
            /// a signal.
            /// </summary>
            public Byte[] SendAndReceive(Byte[] binaryMessage, Int32 timeout = defaultTimeout)
            {
                // Reset before enqueuing so that a signal left over from an earlier reply does not
                // count as this request's.
                this.responseReady.Reset();

                // Set while still holding the lock that RequestHandler takes before it runs a
                // request, so the handler always sees the flag and stores the reply.
                DeviceRequest request;
                lock (this.messageSender)
                {
                    request = this.AddRequest(binaryMessage, timeout);
                    if (request is null)
                    {
                        return null;
                    }

                    request.RequiresResponse = true;
                }
                var sequenceNumber = request.SequenceNumber;

                // Index 0 is the device ready event and index 1 is the reply event. When both are
                // set, WaitAny returns the lower index, so the ready event takes priority.
                var waitHandle = new WaitHandle[] { this.device.readyEvent, this.responseReady };

                Byte[] data;
                do
                {
                    var index = WaitHandle.WaitAny(waitHandle, startTimeout);

                    // Any other index is WaitHandle.WaitTimeout, meaning startTimeout elapsed with
                    // neither event set.
                    if (index != 1) // Error or timeout
                    {
                        if (index == 0)
                        {
                            Tracer.Trace($"{this.deviceLabel} SendAndReceive {sequenceNumber} break _waitHandleReadDeviceClose");
                        }
                        else
                        {
                            this.device.RaiseErrorEvent($"{this.deviceLabel} SendAndReceive {sequenceNumber} timeout {startTimeout}");
                        }

                        return null;
                    }
                }
                while (!this.responses.TryRemove(sequenceNumber, out data));

                return data;
            }

            /// <summary>
            /// Returns the queued request with its new sequence number, or null when the message is
            /// under 13 bytes, Start has not run, or the channel is shutting down.
            /// </summary>
            private DeviceRequest AddRequest(Byte[] binaryMessage, Int32 timeout = defaultTimeout)
            {
                if (binaryMessage.Length < 13)
                {
                    this.device.RaiseErrorEvent($"{this.deviceLabel} Invalid Message to Send: {this.deviceLabel}");
                    return null;
                }

                // Checked before taking the lock, so a channel that was never started rejects the
                // request without tracing.
                if (this.requestQueue is null)
                {
                    return null;
                }

                DeviceRequest request;

                lock (this.messageSender)
                {
                    if (!this.isRunning)
                    {
                        Tracer.Trace("Cannot AddRequest while shutting down");
                        request = null;
                    }
                    else
                    {
                        // The request keeps the caller's timeout, which RequestHandler passes on
                        // to SendMessage.
                        request = new BinaryRequest(binaryMessage, timeout);

                        // Assigns incrementing sequence number to each request
                        this.sequenceCounter++;
                        request.SequenceNumber = this.sequenceCounter;

                        this.requestQueue.Enqueue(request);
                        Tracer.Verbose($" {this.deviceLabel} DisplayDrawQueue AddRequest[{request.SequenceNumber}]");
                    }
                }

                return request;
            }

            /// <summary>
            /// Queues a rectangle update for one display. Unlike AddRequest, it assigns no sequence
            /// number and returns nothing, so the caller cannot wait for completion.
            /// </summary>
            public void DrawDisplay(Zalbevan2DeviceDisplayType displayType, Byte[] imageArray, Int32 x, Int32 y, Int32 width, Int32 height)
            {
                var displayRectRequest = new DisplayRequest(displayType, imageArray, x, y, width, height);

                lock (this.messageSender)
                {
                    if (!this.isRunning)
                    {
                        Tracer.Trace("Cannot DrawDisplay while shutting down");
                    }
                    else
                    {
                        // RemoveAndEnqueue gets a predicate that matches pending display requests
                        // for the same display and the identical packed rectangle.
                        this.requestQueue.RemoveAndEnqueue(displayRectRequest, (item) => IsSameRequest(item as DisplayRequest));
                        Tracer.Verbose($"{this.deviceLabel} DrawDisplay {displayRectRequest.DisplayType} [{x}, {y}, {width}, {height}]");
                    }
                }

                // item as DisplayRequest yields null for binary requests, so the null check makes
                // commands never match. Rect packs x, y, width and height, so all four must be
                // equal.
                Boolean IsSameRequest(DisplayRequest request)
                {
                    return request is { } && request.DisplayType == displayType && request.Rect == displayRectRequest.Rect;
                }
            }

            /// <summary>
            /// Runs on the queue's worker thread. Only the running check is under the lock, so
            /// device I/O does not block callers that are enqueuing.
            /// </summary>
            private void RequestHandler(DeviceRequest request)
            {
                lock (this.messageSender)
                {
                    if (!this.isRunning)
                    {
                        Tracer.Trace("Cannot RequestHandler while shutting down");
                        return;
                    }
                }

                Byte[] responseBytes;
                if (request is BinaryRequest commandRequest)
                {
                    // Storing the reply before setting the event ensures that a woken
                    // SendAndReceive finds its entry on the first TryRemove.
                    responseBytes = this.device.flashController.SendMessage(commandRequest.BinaryMessage, commandRequest.Timeout);

                    if (request.RequiresResponse)
                    {
                        _ = this.responses.TryAdd(request.SequenceNumber, responseBytes);
                        _ = this.responseReady.Set();
                    }
                }
                else if (request is DisplayRequest displayRect)
                {
                    this.DrawDisplay(displayRect);
                }
            }

            /// <summary>
            /// Chooses how to put an image on the device. Any exception is traced here and not
            /// passed on to RequestHandler.
            /// </summary>
            private void DrawDisplay(DisplayRequest request)
            {
                try
                {
                    var displayType = request.DisplayType;

                    // If the width/height is zero, initialize to full screen draw
                    var x = request.X;
                    var y = request.Y;

                    var width = request.Width;
                    var height = request.Height;
                    // x and y are kept as given; only the size falls back to the display type's
                    // dimensions.
                    if (width == 0 || height == 0)
                    {
                        width = displayType.GetWidth();
                        height = displayType.GetHeight();
                    }

                    var bytes = request.ImageBytes;

                    // In this mode Left and Right draws go to Main: Left at x 0 and Right at x 75,
                    // and Main itself is forced to x 0. y is unchanged. For example, a Right draw
                    // at x 10 becomes a Main draw at x 75.
                    if (this.device.IsDirectFullDraw)
                    {
                        switch (displayType)
                        {
                            case Zalbevan2DeviceDisplayType.Display_Main:
                                {
                                    x = 0;
                                    break;
                                }

                            case Zalbevan2DeviceDisplayType.Display_Left:
                                {
                                    displayType = Zalbevan2DeviceDisplayType.Display_Main;
                                    x = 0;
                                    break;
                                }

                            case Zalbevan2DeviceDisplayType.Display_Right:
                                {
                                    displayType = Zalbevan2DeviceDisplayType.Display_Main;
                                    x = 75;
                                    break;
                                }
                        }
                    }

                    // Main and MLP_204 are updated without a separate DrawDisplay call, even on
                    // devices flagged IsDirectDraw.
                    if (displayType == Zalbevan2DeviceDisplayType.Display_Main
                        || displayType == Zalbevan2DeviceDisplayType.MLP_204)
                    {
                        this.messageSender.UpdateImage(displayType, 0, x, y, width, height, bytes);
                        return;
                    }
                    if (displayType == Zalbevan2DeviceDisplayType.Display_Wheel
                        || displayType == Zalbevan2DeviceDisplayType.MLP_202)
                    {
                        // Wheel not supported draw directly
                        this.messageSender.UpdateImage(displayType, 0, x, y, width, height, bytes);
                        return;
                    }

                    // This path first updates the image and then issues an explicit draw command
                    // for that display.
                    if (this.device.IsDirectDraw)
                    {
                        // MK2 No Memory, direct draw Displays
                        this.messageSender.UpdateImage(displayType, 0, x, y, width, height, bytes);
                        this.messageSender.DrawDisplay(displayType, 0);
                        return;
                    }

                    // New commands
                    var hash = this.device.md5Hasher.ComputeHash(bytes);
                    if (this.messageSender.DrawMemoryImage(displayType, hash))
                    {
                        return;
                    }

                    // Compression happens only when the image has to be uploaded.
                    var compressedBytes = CompressPayload(bytes);

                    // Image to be added to memory
                    if (this.messageSender.UploadMemoryImage(displayType, width, height, hash, compressedBytes))
                    {
                        // Draw new image from memory
                        if (this.messageSender.DrawMemoryImage(displayType, hash))
                        {
                            return;
                        }
                        Tracer.Warning($"Display {displayType} Failed to DrawMemoryImage after successful UploadMemoryImage");
                        return;
                    }
                    Tracer.Warning($"Display {displayType} Command DrawMemoryImage, UploadMemoryImage failed");
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, $"DrawDisplay: {this.deviceLabel}");
                }
            }

            /// <summary>
            /// Produces raw DEFLATE data with no zlib or gzip header. The DeflateStream is disposed
            /// first so its final block is flushed; that also closes outStream, but
            /// MemoryStream.ToArray still works on a closed stream.
            /// </summary>
            private static Byte[] CompressPayload(Byte[] data)
            {
                using (var outStream = new MemoryStream())
                {
                    using (var tinyStream = new DeflateStream(outStream                                , CompressionMode.Compress                                , leaveOpen: false))
                    {
                        tinyStream.Write(data, 0, data.Length);
                    }
                    return outStream.ToArray();
                }
            }

            private enum RequestKind
            {
                Control,
                Binary,
                Display
            }

            /// <summary>
            /// SequenceNumber and RequiresResponse are settable because they are assigned after
            /// construction, under the channel lock.
            /// </summary>
            private abstract class DeviceRequest
            {
                public Int32 SequenceNumber { get; set; }

                public Boolean RequiresResponse { get; set; }

                public RequestKind Type { get; }

                public Int32 Timeout { get; }

                public DeviceRequest(RequestKind type, Int32 timeout)
                {
                    this.Type = type;
                    this.Timeout = timeout;
                }
            }

            private class BinaryRequest : DeviceRequest
            {
                public Byte[] BinaryMessage { get; }

                public BinaryRequest(Byte[] binaryMessage, Int32 timeout) : base(RequestKind.Binary, timeout)
                {
                    this.BinaryMessage = binaryMessage;
                }
            }

            private class DisplayRequest : DeviceRequest
            {
                public Zalbevan2DeviceDisplayType DisplayType { get; }

                public Byte[] ImageBytes { get; }

                public Boolean PartialDraw { get; }

                public Int32 X { get; }

                public Int32 Y { get; }

                public Int32 Width { get; }

                public Int32 Height { get; }

                /// <summary>
                /// Each value takes 16 bits, with x in the top field. For example, x 75, y 0, width
                /// 60, height 60 gives (75 &lt;&lt; 48) | (60 &lt;&lt; 16) | 60. Distinct
                /// rectangles get distinct keys only when each value fits in 16 unsigned bits.
                /// </summary>
                public Int64 Rect { get; }

                /// <summary>
                /// Position, size and Rect stay 0; the private DrawDisplay turns the zero size into
                /// the full display size.
                /// </summary>
                public DisplayRequest(Zalbevan2DeviceDisplayType displayType, Byte[] imageBytes) : base(RequestKind.Display, DeviceChannel.defaultTimeout)
                {
                    this.DisplayType = displayType;
                    this.ImageBytes = imageBytes;
                    this.PartialDraw = false;
                }

                public DisplayRequest(Zalbevan2DeviceDisplayType displayType, Byte[] imageBytes, Int32 x, Int32 y, Int32 width, Int32 height) : this(displayType, imageBytes)
                {
                    this.PartialDraw = true;
                    this.X = x;
                    this.Y = y;
                    this.Width = width;
                    this.Height = height;
                    this.Rect = (Int64)x << 48 | (Int64)y << 32 | (Int64)width << 16 | (Int64)height;
                }
            }
        }
    }
}
