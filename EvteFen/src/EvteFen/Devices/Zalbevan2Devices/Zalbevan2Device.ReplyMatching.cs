/*
 * Matches replies from the device adapter to the messages sent to it. Each message gets an id made
 * from its command byte and a rolling counter byte. Incoming adapter buffers are split into
 * length-prefixed messages: device events go to the event queue, and everything else is offered as
 * a reply to a sender blocked in SendMessage. Those senders share a dictionary of pending ids and
 * one manual-reset signal, and FlashModeState.Start must run before SendMessage. The file also
 * tracks per-finger long-press deadlines on a 16 ms timer, holds touch event data, and declares
 * the fields of MessageTransport.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;
    using System.Timers;

    public partial class Zalbevan2Device : DeviceInfo, IDisposable
    {
        /// <summary>
        /// Builds a width by height bitmap without drawing anything into it and sends its bytes for
        /// the whole region starting at 0,0; the builder is disposed only after DrawDisplay
        /// returns.
        /// </summary>
        private void DrawDisplayBitmap(Zalbevan2DeviceDisplayType display, int width, int height)
        {
            using var bitmapBuilder = new BitmapBuilder(width, height);

            this.DrawDisplay(display, bitmapBuilder.ToArray(), 0, 0, width, height, false);
        }

        /// <summary>
        /// A payload length that differs from expectedSize is logged and gives false; for example,
        /// expectedSize 8 with a 6-byte payload fails. The packet is passed by ref but is not
        /// changed here.
        /// </summary>
        private bool ValidateDataLength(Int32 expectedSize, ref Packet response)
        {
            if (response.RawArgs.Data.Length != expectedSize)
            {
                Tracer.Warning($"Invalid response. Length: {response.RawArgs.Data.Length} Expect: {expectedSize}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Start must be called before SendMessage, because the device field stays null until then
        /// and SendMessage reads it at once.
        /// </summary>
        private class FlashModeState
        {
            private Zalbevan2Device device;

            /// <summary>
            /// The key is a message id. A null value marks a sent message still waiting for its
            /// reply, and a non-null value is a reply that has not been collected yet.
            /// </summary>
            private readonly ConcurrentDictionary<Int32, Byte[]> responses;

            /// <summary>
            /// One manual-reset event serves every waiting sender, so a wake-up does not mean the
            /// reply for a given id has arrived.
            /// </summary>
            private readonly ManualResetEvent responseSignal;

            private Boolean flashMode;

            /// <summary>
            /// Reassembly area for multi-part 0xB3 replies: the first 4 bytes hold the header, and
            /// each part's 83 payload bytes go into its own slot after it.
            /// </summary>
            private readonly Byte[] responseBuffer;

            /// <summary>
            /// Counts the parts received so far rather than a byte position; SendMessage sets it
            /// back to zero when it sends a 0xB3 command.
            /// </summary>
            private Int32 bufferOffset;

            /// <summary>
            /// Serialises the counter, the reassembly buffer and the signal reset between the
            /// sending thread and the receiving thread.
            /// </summary>
            private readonly Object syncLock;

            private String logPrefix;

            /// <summary>
            /// Holds the counter byte of the last id sent; it runs 1..255 and then wraps back to 1.
            /// </summary>
            private Byte messageCounter;

            /// <summary>
            /// When true, SendMessage sends only commands 0x14, 0x45 and 0x5E in byte 1; Start sets
            /// it back to false.
            /// </summary>
            public Boolean IsFlashMode { get => this.flashMode; set => this.flashMode = value; }

            public FlashModeState()
            {
                this.responses = new ConcurrentDictionary<Int32, Byte[]>();
                this.responseSignal = new ManualResetEvent(false);
                this.responseBuffer = new Byte[245];
                this.syncLock = new Object();
            }

            /// <summary>
            /// Subscribes to the adapter's received data, so replies can only be matched from this
            /// point on.
            /// </summary>
            public void Start(Zalbevan2Device device)
            {
                this.device = device;
                this.logPrefix = this.device.DeviceId + "-";
                this.device.Adapter.DataReceived += this.OnDataReceived;
                this.IsFlashMode = false;
            }

            /// <summary>
            /// Removes every pending entry. A sender still waiting then finds no entry for its id
            /// and keeps waiting until its timeout or the connection signal.
            /// </summary>
            public void Stop()
            {
                if (this.device?.Adapter != null)
                {
                    this.device.Adapter.DataReceived -= this.OnDataReceived;
                }

                this.responses.Clear();
            }

            /// <summary>
            /// Sends a message to the device and optionally wait for the response.
            /// </summary>
            public Byte[] SendMessage(Byte[] data, Int32 timeout)
            {
                // Every early exit returns null. A non-null result comes only from a matched
                // reply, and the caller's array is changed in place, because byte 2 is overwritten
                // with the counter.
                if (this.device._isClosed)
                {
                    this.device.RaiseErrorEvent($"{this.logPrefix}SendMessage(). Device is closed.");
                    return null;
                }

                if (this.device.Adapter == null)
                {
                    this.device.RaiseErrorEvent($"{this.logPrefix}SendMessage(). Adapter is not assigned");
                    return null;
                }

                // Check data length
                if (data.Length < 3)
                {
                    this.device.RaiseErrorEvent($"{this.logPrefix}SendMessage(). Invalid data length: {data.Length}, at least 13 bytes are required");
                    return null;
                }

                // Test command
                if (this.IsFlashMode)
                {
                    // Flash commands
                    var cmd = data[1];
                    // A filtered command returns null without sending anything and without raising
                    // an error event.
                    if (cmd != 0x14 && cmd != 0x45 && cmd != 0x5E)
                    {
                        Tracer.Trace($"Flash mode: command 0x{cmd} is ignored");
                        return null;
                    }
                }

                // The lock keeps the buffer clear and the counter step from racing with
                // AddResponse, which takes the same lock.
                lock (this.syncLock)
                {
                    // Clear responses array
                    if (data[1] == 0xB3)
                    {
                        // A new 0xB3 request starts a clean reassembly, so parts left over from an
                        // earlier request are not counted toward it.
                        Array.Clear(this.responseBuffer, 0, this.responseBuffer.Length);
                        this.bufferOffset = 0;
                    }

                    // Increment the message ID
                    if (this.messageCounter == 255)
                    {
                        // The counter starts at 0, so the first send uses 1; after 255 it goes
                        // back to 1, never 0.
                        this.messageCounter = 1;
                    }
                    else
                    {
                        this.messageCounter++;
                    }

                    data[2] = this.messageCounter;
                }

                // Parse message Id
                var messageId = this.GetMessageId(data);

                // Send data
                Tracer.Verbose($"{this.logPrefix}Send (Id: 0x{messageId}): {data.GetExtract(93)}");
                // Clears any leftover wake-up before the wait begins, but the signal stays set
                // while some other id still has an uncollected reply.
                this.ResetResponseSignal();

                // Add poll item to the SendMessagePool
                if (timeout != 0)
                {
                    // The null placeholder is what lets AddResponse accept the reply, and it is
                    // registered before Send so that a fast reply is not dropped. Zero-timeout
                    // sends register nothing, so their replies are discarded.
                    this.responses[messageId] = null;
                }

                var success = this.device.Adapter?.Send(data);
                // Only an explicit false from Send counts as failure; the placeholder is then
                // removed so it does not keep the id registered.
                if (success == false)
                {
                    this.responses.TryRemove(messageId, out _);
                    this.device.RaiseErrorEvent($"{this.logPrefix}SendMessage(). Send failure");
                    return null;
                }
                // Raised after a successful send, carrying the data as sent, with the counter byte
                // already filled in.
                this.device.RawDataDispatched?.Invoke(this, new DeviceRawDataEventArgs(-1, this.device.Type, this.device.DeviceId, data));

                // Return immediately for messages with zero timeout
                if (timeout == 0)
                {
                    Tracer.Verbose($"{this.logPrefix}SendMessage(). Processed with zero timeout");
                    return null;
                }

                // The deadline is tracked by hand because the loop may wait several times. For
                // example, with a timeout of 2500 ms and 1000 ms already spent, the next wait is
                // at most 1500 ms.
                long startTime = DateTime.Now.GetTotalMilliseconds();
                Byte[] response;
                while (true)
                {
                    long remainingTime = timeout - (DateTime.Now.GetTotalMilliseconds() - startTime);
                    if (remainingTime <= 0)
                    {
                        RaiseSendError();
                        return null;
                    }

                    // Index 0 means the device's connection signal was set; the method then
                    // returns null without raising an error event.
                    Int32 signalIndex = WaitHandle.WaitAny(new WaitHandle[2] { this.device.connectionSignal, this.responseSignal }, (Int32)remainingTime);
                    if (signalIndex == 0)
                    {
                        Tracer.Trace($"{this.logPrefix}SendMessage(). Closed (Id: 0x{messageId})");
                        return null;
                    }

                    // A wait timeout removes the pending entry and raises an error through
                    // RaiseSendError.
                    if (WaitHandle.WaitTimeout == signalIndex)
                    {
                        RaiseSendError();
                        return null;
                    }

                    // The shared signal is reset before checking, unless a reply is still waiting to
                    // be taken, because it may have been set for another message id. If this id has
                    // no data yet, the loop waits again.
                    this.ResetResponseSignal();
                    // A missing entry and a null placeholder both lead to another wait; only a
                    // stored reply ends the loop.
                    if (!this.responses.TryGetValue(messageId, out response))
                    {
                        continue;
                    }

                    if (response != null)
                    {
                        break;
                    }
                }

                // Removing the entry after reading lets the same id be registered again once the
                // counter wraps.
                this.responses.TryRemove(messageId, out _);
                Tracer.Verbose($"{this.logPrefix}Response (Id: 0x{messageId}). Length: {response.Length}. Data: {response.GetExtract(93)}");
                return response;

                // Shared by both timeout paths: it drops the pending id so a late reply is
                // discarded, then raises the error with the id and timeout.
                void RaiseSendError()
                {
                    this.responses.TryRemove(messageId, out _);
                    this.device.RaiseErrorEvent($"{this.logPrefix}SendMessage() timeout. Id: 0x{messageId}. Timeout: {timeout}");
                }
            }

            // Function is called by receiving thread callback
            private void AddResponse(Byte[] response)
            {
                // Called from OnWebSocketMessage on the adapter's receiving thread; the lock
                // orders it against the counter and buffer steps in SendMessage and against
                // ResetResponseSignal.
                lock (this.syncLock)
                {
                    Tracer.Verbose($"{this.logPrefix}AddResponse(). Length: {response.Length}. Data: {response.GetExtract(93)}");

                    // Handle multi-part response
                    if (response[1] == 0xB3)
                    {
                        // A 0xB3 reply must be exactly 253 bytes, with byte 3 as its part number
                        // counted from 1. For example, part 2 copies bytes 4..86 into buffer
                        // offsets 87..169. Part 0, or a slot that would end past the 245-byte
                        // buffer, is rejected.
                        if (response.Length == 253)
                        {
                            var part = response[3];
                            if (part < 1 || 4 + ((part - 1) * 83) + 83 > this.responseBuffer.Length)
                            {
                                Tracer.Warning($"Invalid response part: {part}");
                                return;
                            }

                            Buffer.BlockCopy(response, 4, this.responseBuffer, 4 + ((part - 1) * 83), 83);
                            this.bufferOffset += 1;
                            // Parts are counted without regard to their numbers, and completion
                            // comes on the fourth counted part. The header is then taken from that
                            // part, and the shared buffer itself becomes the stored reply, valid
                            // until the next 0xB3 send clears it.
                            if (this.bufferOffset != 4)
                            {
                                return;
                            }

                            Buffer.BlockCopy(response, 0, this.responseBuffer, 0, 4);
                            response = this.responseBuffer;
                        }
                        else
                        {
                            Tracer.Warning($"Invalid response length: {response.Length}");
                            return;
                        }
                    }

                    // A reply is stored only when a sender has already registered its id;
                    // unsolicited or late replies are dropped without a log. Replacing the null
                    // placeholder and then setting the signal wakes every waiting sender.
                    Int32 messageId = this.GetMessageId(response);
                    if (this.responses.TryRemove(messageId, out _))
                    {
                        this.responses.TryAdd(messageId, response);
                        Tracer.Verbose($"{this.logPrefix}AddResponse(). Id: 0x{messageId}, pool count: {this.responses.Count}");
                        this.responseSignal.Set();
                    }
                }
            }

            /// <summary>
            /// Handles data received event by parsing received data sequentially.
            /// Raises the corresponding event if user input or incoming protocol message is parsed.
            /// This is necessary since the adapter may send multiple messages or only messages parts.
            /// </summary>
            private void OnDataReceived(Object sender, DeviceRawDataEventArgs e)
            {
                // Incoming data is ignored once the device is closed, so nothing is parsed or
                // dispatched after that point.
                if (this.device._isClosed)
                {
                    Tracer.Warning(this.logPrefix + "OnDataReceived(). Device is closed.");
                    return;
                }

                // Raise DataReceived event to allow additional raw data processing
                this.device.RawDataReceived?.Invoke(this, e);

                // Byte 0 of each message holds that message's total length, so a match with the
                // buffer length means the buffer is a single message. For example, [3,a,b,4,c,d,e]
                // splits into messages of 3 and 4 bytes.
                if (e.Data[0] == e.Data.Length)
                {
                    // User input or valid incoming protocol message, raise event
                    this.OnWebSocketMessage(e);
                }
                else
                {
                    // Check whether the data contists of multiple messages: user input and/or incoming protocol messages
                    Int32 offset = 0;
                    // A zero length or a length that runs past the buffer stops parsing, and the
                    // rest of the buffer is dropped.
                    while (offset < e.Data.Length)
                    {
                        // Get the message length
                        Byte messageLength = e.Data[offset];

                        // Check for invalid messages
                        if (messageLength == 0 || offset + messageLength > e.Data.Length)
                        {
                            // Invalid message, exit parsing
                            break;
                        }

                        // User input or valid incoming protocol message
                        var message = new Byte[messageLength];
                        Buffer.BlockCopy(e.Data, offset, message, 0, messageLength);
                        // Each split message is forwarded as its own event arguments, which carry
                        // -1 as the index.
                        this.OnWebSocketMessage(new DeviceRawDataEventArgs(-1, this.device.Type, this.device.DeviceId, message));

                        // Increment the index
                        offset += messageLength;
                    }
                }
            }

            /// <summary>
            /// Handles device command and user input events.
            /// </summary>
            private void OnWebSocketMessage(DeviceRawDataEventArgs e)
            {
                // At least 3 bytes are needed to read the command in byte 1 and the counter in
                // byte 2.
                if (e.Data.Length < 3)
                {
                    Tracer.Warning($"{this.logPrefix}OnWebSocketMessage(). Invalid data length: {e.Data.Length}");
                    return;
                }

                // Verify whether it an user input message
                if (this.device.IsDeviceEvent(e.Data[1]))
                {
                    // Add user input to the queue
                    this.device.eventQueue?.Enqueue(e);
                }
                else
                {
                    // Incoming device content - protocol response or request (callback)
                    this.AddResponse(e.Data);
                }
            }

            /// <summary>
            /// Combines the command and counter bytes into one id; for example, command 0xB3 with
            /// counter 5 gives 0xB305, or 45829.
            /// </summary>
            private Int32 GetMessageId(Byte[] data) => (data[1] << 8) | data[2];

            /// <summary>
            /// Resets the signal only when no entry holds an uncollected reply, so a waiter whose
            /// reply has arrived is not left without a wake-up after another waiter resets it.
            /// </summary>
            private void ResetResponseSignal()
            {
                lock (this.syncLock)
                {
                    foreach (var pending in this.responses.Values)
                    {
                        if (pending != null)
                        {
                            return;
                        }
                    }

                    this.responseSignal.Reset();
                }
            }
        }

        /// <summary>
        /// Zalbevan2 long press watcher for touch fingers.
        /// </summary>
        private class TouchTracker
        {
            /// <summary>
            /// Called for each expired finger with the control id, LongPress, the finger number and
            /// that finger's XM and YM position.
            /// </summary>
            private readonly Action<Int32, DeviceTouchEventType, Int32, Int32, Int32> touchHandler;

            private readonly System.Timers.Timer longPressTimer;

            /// <summary>
            /// Maps a finger number to its long-press deadline in DateTime ticks, and also serves
            /// as the lock for all timer state.
            /// </summary>
            private readonly Dictionary<Int32, Int64> pressStartTimes;

            /// <summary>
            /// Expired fingers are collected here and removed after the loop, because removing them
            /// from the dictionary during its foreach would throw.
            /// </summary>
            private readonly List<Int32> expiredFingers;

            private readonly Int32 controlId;

            private Int32 fingersDown;

            /// <summary>
            /// All nine arrays have 91 entries indexed by finger number, so a finger number must be
            /// below 91; only XM and YM are read here.
            /// </summary>
            private Int64[] fingerT1Values;

            private Int32[] fingerX1Values;

            private Int32[] fingerY1Values;

            private Int64[] fingerT2Values;

            private Int32[] fingerX2Values;

            private Int32[] fingerY2Values;

            private Int64[] fingerTMValues;

            private Int32[] fingerXMValues;

            private Int32[] fingerYMValues;

            public Int32 ControlId => this.controlId;

            public Int32 FingersDown { get => this.fingersDown; set => this.fingersDown = value; }

            public Int64[] FingerT1 { get => this.fingerT1Values; set => this.fingerT1Values = value; }

            public Int32[] FingerX1 { get => this.fingerX1Values; set => this.fingerX1Values = value; }

            public Int32[] FingerY1 { get => this.fingerY1Values; set => this.fingerY1Values = value; }

            public Int64[] FingerT2 { get => this.fingerT2Values; set => this.fingerT2Values = value; }

            public Int32[] FingerX2 { get => this.fingerX2Values; set => this.fingerX2Values = value; }

            public Int32[] FingerY2 { get => this.fingerY2Values; set => this.fingerY2Values = value; }

            public Int64[] FingerTM { get => this.fingerTMValues; set => this.fingerTMValues = value; }

            public Int32[] FingerXM { get => this.fingerXMValues; set => this.fingerXMValues = value; }

            public Int32[] FingerYM { get => this.fingerYMValues; set => this.fingerYMValues = value; }

            /// <summary>
            /// The timer ticks every 16 ms and repeats, but it does not run until
            /// StartLongPressTimer is called.
            /// </summary>
            public TouchTracker(Int32 controlId, Action<Int32, DeviceTouchEventType, Int32, Int32, Int32> longPressAction)
            {
                this.longPressTimer = new System.Timers.Timer();
                this.pressStartTimes = new Dictionary<Int32, Int64>();
                this.expiredFingers = new List<Int32>();
                this.fingerT1Values = new Int64[91];
                this.fingerX1Values = new Int32[91];
                this.fingerY1Values = new Int32[91];
                this.fingerT2Values = new Int64[91];
                this.fingerX2Values = new Int32[91];
                this.fingerY2Values = new Int32[91];
                this.fingerTMValues = new Int64[91];
                this.fingerXMValues = new Int32[91];
                this.fingerYMValues = new Int32[91];
                this.controlId = controlId;
                this.touchHandler = longPressAction;
                this.longPressTimer.Elapsed += (Object sender, ElapsedEventArgs e) =>
                {
                    this.OnTimerElapsed();
                };
                this.longPressTimer.Interval = 16;
                this.longPressTimer.AutoReset = true;
            }

            public void Clear()
            {
                // Stops the timer and drops every deadline, so no finger can fire after this
                // unless a tick is already in progress.
                lock (this.pressStartTimes)
                {
                    this.longPressTimer.Stop();
                    this.pressStartTimes.Clear();
                }
            }

            public void StartLongPressTimer(Int64 now, Int32 finger)
            {
                lock (this.pressStartTimes)
                {
                    // Starting again for a finger that is already down replaces its deadline. The
                    // deadline is now plus 300 ms, in DateTime ticks like the value passed in, as
                    // OnTimerElapsed compares it against DateTime.Now.Ticks.
                    this.pressStartTimes[finger] = now + 300L * TimeSpan.TicksPerMillisecond;
                    // Starting the timer again while it is running has no effect, so all fingers
                    // share one timer.
                    this.longPressTimer.Start();
                }
            }

            public void StopLongPressTimer(Int32 finger)
            {
                lock (this.pressStartTimes)
                {
                    this.pressStartTimes.Remove(finger);
                    // The timer stops only when the last finger has been removed.
                    if (this.pressStartTimes.Count == 0)
                    {
                        this.longPressTimer.Stop();
                    }
                }
            }

            // Invoked by the timer event handler in system timer thread context
            private void OnTimerElapsed()
            {
                var lockTaken = false;
                // Waits up to 19 ms for the lock, a little more than one tick. If the lock cannot
                // be taken, this tick is skipped and the next one tries again 16 ms later.
                Monitor.TryEnter(this.pressStartTimes, 19, ref lockTaken);
                if (lockTaken)
                {
                    try
                    {
                        DateTime dateTime = DateTime.Now;
                        var nowTicks = dateTime.Ticks;
                        this.expiredFingers.Clear();
                        foreach (var item in this.pressStartTimes)
                        {
                            Int32 key = item.Key;
                            // Once its deadline passes, a finger fires once and is then removed;
                            // the handler runs while the lock is held.
                            if (nowTicks > item.Value)
                            {
                                this.expiredFingers.Add(key);
                                this.touchHandler(this.ControlId, DeviceTouchEventType.LongPress, key, this.FingerXM[key], this.FingerYM[key]);
                            }
                        }

                        foreach (Int32 finger in this.expiredFingers)
                        {
                            // Re-enters the lock already held on this thread, which Monitor
                            // allows, and stops the timer when no fingers remain.
                            this.StopLongPressTimer(finger);
                        }
                    }
                    finally
                    {
                        Monitor.Exit(this.pressStartTimes);
                    }
                }
            }
        }

        /// <summary>
        /// Zalbevan2 touch event data.
        /// </summary>
        private class TouchEventData
        {
            private Zalbevan2DeviceControlCode controlCode;

            private Int32 fingerNumber;

            private Int32 x;

            private Int32 y;

            /// <summary>
            /// The setters are private, so Set, which replaces all four values together, is the
            /// only way to change them.
            /// </summary>
            public Zalbevan2DeviceControlCode ControlCode { get => this.controlCode; private set => this.controlCode = value; }

            public Int32 FingerNumber { get => this.fingerNumber; private set => this.fingerNumber = value; }

            public Int32 X { get => this.x; private set => this.x = value; }

            public Int32 Y { get => this.y; private set => this.y = value; }

            public void Set(Zalbevan2DeviceControlCode controlCode, Int32 fingerNumber, Int32 x, Int32 y)
            {
                this.ControlCode = controlCode;
                this.FingerNumber = fingerNumber;
                this.X = x;
                this.Y = y;
            }
        }

        // The fields and constructor of MessageTransport (Zalbevan2Device.MessageTransport.cs), which this copy
        // keeps in its own channel class; taken from Zalbevan2Device.ReplyMatching.2.cs.
        private partial class MessageTransport
        {
            /// <summary>
            /// Both values are in milliseconds.
            /// </summary>
            private const int ResponseTimeoutMs = 2500;

            private const int SessionTimeoutMs = 30000;

            private Zalbevan2Device device;

            private string label;

            private BackgroundQueueEx<Zalbevan2Device.MessageTransport.Request> commandQueue;

            private readonly Zalbevan2DeviceMessageSender messageSender;

            private readonly ConcurrentDictionary<int, byte[]> responseCache;

            private readonly ManualResetEvent readyEvent;

            private int sequence;

            private bool isConnected;

            /// <summary>
            /// Only the sender, the cache and the unsignalled ready event are created here; device,
            /// label and commandQueue stay null after construction.
            /// </summary>
            public MessageTransport()
            {
                this.messageSender = new Zalbevan2DeviceMessageSender();
                this.responseCache = new ConcurrentDictionary<int, byte[]>();
                this.readyEvent = new ManualResetEvent(false);
            }
        }
    }
}
