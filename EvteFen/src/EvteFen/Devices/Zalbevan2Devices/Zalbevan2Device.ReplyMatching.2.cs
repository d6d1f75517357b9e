/*
 * Matches outgoing device messages with their replies and tracks touch long-presses for a
 * Zalbevan2Device. FlashModeState writes a rolling counter into each outgoing message and stores a
 * null placeholder in pendingResponses, keyed by an id built from two header bytes. It then sends
 * through the owner's adapter and waits on responseEvent until AddResponse replaces the
 * placeholder with the reply. Incoming adapter data goes from OnDataReceived to
 * OnWebSocketMessage, which queues device events or passes replies to AddResponse, where multipart
 * replies are first reassembled into responseBuffer. Start must run before SendMessage, because it
 * sets the owner and subscribes to the adapter. TouchTracker keeps a deadline per finger and
 * raises long-press callbacks from a timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public partial class Zalbevan2Device : DeviceInfo, IDisposable
    {
        /// <summary>
        /// Checks that the packet's payload has exactly the expected length. A match and a mismatch
        /// return separate NumericConstants results, and only a mismatch logs a warning, giving the
        /// actual length and then the expected one. The packet is passed by ref but is not changed.
        /// </summary>
        private bool ValidateDataLength(int expectedLength, ref Zalbevan2Device.Packet packet)
        {
            bool result;
            if (packet.RawArgs.Data.Length == expectedLength)
            {
                result = global::NumericConstants.azw(1) != 0;
            }
            else
            {
                result = global::NumericConstants.azw(0) != 0;
                Tracer.Warning(global::StringResources.GetString(83549) + packet.RawArgs.Data.Length.ToString() + global::StringResources.GetString(83521) + expectedLength.ToString());
            }
            return result;
        }
        /// <summary>
        /// Matches requests with replies over the owner's adapter. In pendingResponses, a null
        /// value means a sender is still waiting for that id, and a non-null value is a reply that
        /// has not yet been taken. lockObject guards the counter, the reassembly buffer and the
        /// resetting of responseEvent.
        /// </summary>
        private class FlashModeState
        {
            public bool IsFlashMode
            {
                get
                {
                    return this.flashMode;
                }
                set
                {
                    this.flashMode = value;
                }
            }

            public FlashModeState()
            {
                this.pendingResponses = new ConcurrentDictionary<int, byte[]>();
                this.responseEvent = new ManualResetEvent(global::NumericConstants.azw(0) != 0);
                this.responseBuffer = new byte[global::NumericConstants.azw(256)];
                this.lockObject = new object();
            }
            
            /// <summary>
            /// Must be called before SendMessage. It binds the owner that every later call uses,
            /// sets IsFlashMode from a constant, builds the log prefix and subscribes
            /// OnDataReceived, so replies arrive only after this call. Calling it twice adds the
            /// handler twice.
            /// </summary>
            public void Start(Zalbevan2Device device)
            {
                this.owner = device;
                this.IsFlashMode = (global::NumericConstants.azw(0) != 0);
                this.logPrefix = this.owner.DeviceId + global::StringResources.GetString(83517);
                this.owner.Adapter.DataReceived += this.OnDataReceived;
            }
            
            /// <summary>
            /// Unsubscribes from the adapter when one is present and drops all entries. A sender
            /// still waiting then never finds its entry and leaves only by timeout or the
            /// connection signal. Later replies are discarded by AddResponse, because no
            /// placeholder exists for them.
            /// </summary>
            public void Stop()
            {
                if (this.owner?.Adapter != null)
                {
                    this.owner.Adapter.DataReceived -= this.OnDataReceived;
                }
                this.pendingResponses.Clear();
            }
            /// <summary>
            /// Sends one message and, when timeoutMs is non-zero, blocks for its reply. It returns
            /// null on a closed device, a missing adapter, a short message, a filtered command in
            /// flash mode, a failed send, a zero timeout, the connection signal or a timeout. Only
            /// a matched reply gives a non-null result. The message array is changed in place,
            /// since the counter is written into it before sending.
            /// </summary>
            public byte[] SendMessage(byte[] message, int timeoutMs)
            {
                Zalbevan2Device.FlashModeState.SendContext context;
                context.owner = this;
                context.timeoutMs = timeoutMs;
                if (this.owner._isClosed)
                {
                    this.owner.RaiseErrorEvent(this.logPrefix + global::StringResources.GetString(83511));
                    return null;
                }
                if (this.owner.Adapter == null)
                {
                    this.owner.RaiseErrorEvent(this.logPrefix + global::StringResources.GetString(83461));
                    return null;
                }
                // Messages shorter than the minimum length are rejected before any header byte is
                // read, so the fixed-index reads below stay in range.
                if (message.Length < global::NumericConstants.azw(13))
                {
                    this.owner.RaiseErrorEvent(string.Concat(new string[]
                    {
                        global::StringResources.GetString(83473),
                        this.logPrefix,
                        global::StringResources.GetString(83479),
                        message.Length.ToString(),
                        global::StringResources.GetString(83445)
                    }));
                    return null;
                }
                // In flash mode only three command values may be sent. Any other command is traced
                // and dropped without raising an error event.
                if (this.IsFlashMode)
                {
                    byte command = message[global::NumericConstants.azw(1)];
                    if (command != global::NumericConstants.azw(20) && command != global::NumericConstants.azw(68) && command != global::NumericConstants.azw(95))
                    {
                        Tracer.Trace(global::StringResources.GetString(83403) + command.ToString() + global::StringResources.GetString(83397));
                        return null;
                    }
                }
                object lockObj = this.lockObject;
                bool lockTaken = global::NumericConstants.azw(0) != 0;
                try
                {
                    // The counter is updated under lockObject, so concurrent senders each get
                    // their own value and AddResponse never sees the reassembly buffer half
                    // cleared.
                    Monitor.Enter(lockObj, ref lockTaken);
                    // Sending the multipart command resets the reassembly state, so parts left
                    // over from an earlier multipart reply are not mixed into the new one.
                    if (message[global::NumericConstants.azw(1)] == global::NumericConstants.azw(191))
                    {
                        Array.Clear(this.responseBuffer, global::NumericConstants.azw(0), this.responseBuffer.Length);
                        this.bufferFill = global::NumericConstants.azw(0);
                    }
                    // The counter restarts at a fixed value once it reaches a fixed upper value,
                    // and otherwise increments. The result is written into the header, where the
                    // reply carries it back for GetMessageId to match.
                    if (this.messageCounter == global::NumericConstants.azw(88))
                    {
                        this.messageCounter = (byte)global::NumericConstants.azw(1);
                    }
                    else
                    {
                        this.messageCounter = (byte)(this.messageCounter + global::NumericConstants.azw(1));
                    }
                    message[global::NumericConstants.azw(9)] = this.messageCounter;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(lockObj);
                    }
                }
                // The id is computed after the counter is written, so it includes this message's
                // counter and equals the id AddResponse derives from the reply.
                context.messageId = this.GetMessageId(message);
                Tracer.Verbose(string.Concat(new string[]
                {
                    this.logPrefix,
                    global::StringResources.GetString(83363),
                    context.messageId.ToString(),
                    global::StringResources.GetString(83374),
                    message.GetExtract(global::NumericConstants.azw(93))
                }));
                // Clears any stale signal before sending, unless another reply is still waiting to
                // be taken.
                this.ResetResponseEvent();
                // The placeholder is registered before the send, so a fast reply is not dropped by
                // AddResponse, which stores only replies whose id is already present. With a zero
                // timeout no placeholder is made, and any reply to this message is discarded.
                if (context.timeoutMs != 0)
                {
                    this.pendingResponses[context.messageId] = null;
                }
                // If Adapter is null here, the conditional call yields null, which is not equal to
                // false. Only an explicit false from Send takes the failure path, which removes
                // the placeholder.
                if (this.owner.Adapter?.Send(message) == false)
                {
                    this.pendingResponses.TryRemove(context.messageId, out _);
                    this.owner.RaiseErrorEvent(this.logPrefix + global::StringResources.GetString(83377));
                    return null;
                }
                // Observers see the message only after a successful send, with the counter already
                // written into it.
                this.owner.RawDataDispatched?.Invoke(this, new DeviceRawDataEventArgs(-1L, this.owner.Type, this.owner.DeviceId, message));
                if (context.timeoutMs == 0)
                {
                    Tracer.Verbose(this.logPrefix + global::StringResources.GetString(83330));
                    return null;
                }
                // The remaining time is recomputed from this start on every pass, so waking for
                // another sender's reply does not extend the total wait. For example, with
                // timeoutMs 2500, a wake-up after 1000 ms leaves 1500 ms for the next wait.
                long startTime = DateTime.Now.GetTotalMilliseconds();
                byte[] response;
                // The loop is needed because responseEvent is shared. A wake-up may be for another
                // sender's reply, so the loop ends only when this id's entry holds a non-null
                // value.
                do
                {
                    long remaining = context.timeoutMs - (DateTime.Now.GetTotalMilliseconds() - startTime);
                    if (remaining <= global::NumericConstants.azw(0))
                    {
                        this.RaiseTimeoutError(ref context);
                        return null;
                    }
                    // Slot 0 holds the owner's connection signal and slot 1 the response event.
                    // The index that WaitAny returns selects the branch below.
                    WaitHandle[] waitHandles = new WaitHandle[global::NumericConstants.azw(9)];
                    waitHandles[global::NumericConstants.azw(0)] = this.owner.connectionSignal;
                    waitHandles[global::NumericConstants.azw(1)] = this.responseEvent;
                    int signaled = WaitHandle.WaitAny(waitHandles, (int)remaining);
                    // A signaled connection handle ends the wait with null and a trace, not an
                    // error event.
                    if (signaled == 0)
                    {
                        Tracer.Trace(this.logPrefix + global::StringResources.GetString(83304) + context.messageId.ToString() + global::StringResources.GetString(83316));
                        return null;
                    }
                    // This return value is treated as a timeout, so the placeholder is removed and
                    // an error event is raised.
                    if (signaled == global::NumericConstants.azw(263))
                    {
                        this.RaiseTimeoutError(ref context);
                        return null;
                    }
                    // Not reset while a reply waits to be taken, since it may be another sender's.
                    this.ResetResponseEvent();
                }
                while (!this.pendingResponses.TryGetValue(context.messageId, out response) || response == null);
                // Removing the taken reply lets ResetResponseEvent reset the event again once no
                // other reply is waiting.
                this.pendingResponses.TryRemove(context.messageId, out _);
                Tracer.Verbose(string.Concat(new string[]
                {
                    this.logPrefix,
                    global::StringResources.GetString(83247),
                    context.messageId.ToString(),
                    global::StringResources.GetString(83264),
                    response.Length.ToString(),
                    global::StringResources.GetString(83243),
                    response.GetExtract(global::NumericConstants.azw(93))
                }));
                return response;
            }

            /// <summary>
            /// Runs on the adapter's receive path. Under lockObject it either reassembles a
            /// multipart reply or takes a single reply as it is. It then stores the reply only if a
            /// sender registered a placeholder for that id, and signals responseEvent. Replies
            /// whose id has no entry are dropped silently. A second reply that arrives before the
            /// sender takes the first one replaces it.
            /// </summary>
            private void AddResponse(byte[] response)
            {
                object lockObj = this.lockObject;
                bool lockTaken = global::NumericConstants.azw(0) != 0;
                try
                {
                    Monitor.Enter(lockObj, ref lockTaken);
                    Tracer.Verbose(this.logPrefix + global::StringResources.GetString(83198) + response.Length.ToString() + global::StringResources.GetString(83207) + response.GetExtract(global::NumericConstants.azw(93)));
                    // A reply carrying the multipart command is accepted only at one exact length.
                    // Any other length is warned about and discarded.
                    if (response[global::NumericConstants.azw(1)] == global::NumericConstants.azw(191))
                    {
                        if (response.Length == global::NumericConstants.azw(264))
                        {
                            byte partIndex = response[global::NumericConstants.azw(13)];
                            // Each part carries an index in its header. Part k is copied at the
                            // offset also used as the header length, plus (k minus the first
                            // index) part sizes, so the first part lands right after the header
                            // and each next part directly after the one before. The range check
                            // rejects indexes below the first and parts that would overrun
                            // responseBuffer.
                            int partOffset = global::NumericConstants.azw(18) + (partIndex - global::NumericConstants.azw(1)) * global::NumericConstants.azw(82);
                            if (partIndex >= global::NumericConstants.azw(1) && partOffset >= global::NumericConstants.azw(0) && partOffset + global::NumericConstants.azw(82) <= this.responseBuffer.Length)
                            {
                                Buffer.BlockCopy(response, global::NumericConstants.azw(18), this.responseBuffer, partOffset, global::NumericConstants.azw(82));
                                // bufferFill counts arriving parts, not distinct indexes, so a
                                // repeated part is counted again.
                                this.bufferFill += global::NumericConstants.azw(1);
                                // Until the expected number of parts has arrived, the method
                                // returns early and no sender is woken. The finally block still
                                // releases the lock.
                                if (this.bufferFill != global::NumericConstants.azw(18))
                                {
                                    return;
                                }
                                // The header is taken from the last part received and copied over
                                // the front of the buffer, so the id of the assembled reply comes
                                // from that header. The shared responseBuffer itself, not a copy,
                                // becomes the reply.
                                Buffer.BlockCopy(response, global::NumericConstants.azw(0), this.responseBuffer, global::NumericConstants.azw(0), global::NumericConstants.azw(18));
                                response = this.responseBuffer;
                            }
                            else
                            {
                                Tracer.Warning(global::StringResources.GetString(83227) + response.Length.ToString());
                                response = null;
                            }
                        }
                        else
                        {
                            Tracer.Warning(global::StringResources.GetString(83227) + response.Length.ToString());
                            response = null;
                        }
                    }
                    // A discarded multipart fragment ends here without waking anyone.
                    if (response == null)
                    {
                        return;
                    }
                    int messageId = this.GetMessageId(response);
                    // Removing and then adding under lockObject works as replace-if-present. A
                    // reply is stored only where SendMessage registered this id, so unsolicited
                    // replies never build up.
                    if (this.pendingResponses.TryRemove(messageId, out _))
                    {
                        this.pendingResponses.TryAdd(messageId, response);
                        Tracer.Verbose(this.logPrefix + global::StringResources.GetString(83143) + messageId.ToString() + global::StringResources.GetString(83138) + this.pendingResponses.Count.ToString() + global::StringResources.GetString(83106));
                        // The event stays signaled until ResetResponseEvent finds no untaken
                        // reply, so every waiter gets a chance to check its own entry.
                        this.responseEvent.Set();
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(lockObj);
                    }
                }
            }

            /// <summary>
            /// Adapter callback. It forwards the raw data to RawDataReceived and then splits it
            /// into messages. If the first byte equals the total length, the whole buffer is one
            /// message. Otherwise it is read as a run of records, each starting with its own length
            /// byte. Nothing is processed once the owner is closed.
            /// </summary>
            private void OnDataReceived(object s, DeviceRawDataEventArgs e)
            {
                bool flag = this.owner._isClosed;
                if (flag)
                {
                    Tracer.Warning(this.logPrefix + global::StringResources.GetString(83130));
                }
                else
                {
                    EventHandler<DeviceRawDataEventArgs> handler = this.owner.RawDataReceived;
                    if (handler != null)
                    {
                        handler(this, e);
                    }
                    // For example, the bytes [3, a, b, 2, c] have length 5 but first byte 3, so
                    // they split into the records [3, a, b] and [2, c].
                    bool flag2 = e.Data[global::NumericConstants.azw(0)] == e.Data.Length;
                    if (flag2)
                    {
                        this.OnWebSocketMessage(e);
                    }
                    else
                    {
                        int offset = global::NumericConstants.azw(0);
                        while (offset < e.Data.Length)
                        {
                            byte messageLength = e.Data[offset];
                            // A zero length would never move the offset forward, and a length past
                            // the end would read outside the buffer, so either one stops parsing.
                            // The bytes from that point on are dropped.
                            if (messageLength == 0 || offset + (int)messageLength > e.Data.Length)
                            {
                                break;
                            }
                            byte[] record = new byte[(int)messageLength];
                            Buffer.BlockCopy(e.Data, offset, record, 0, (int)messageLength);
                            // Each record gets its own event args, with -1 as the first argument,
                            // as for dispatched messages.
                            this.OnWebSocketMessage(new DeviceRawDataEventArgs(-1L, this.owner.Type, this.owner.DeviceId, record));
                            offset += (int)messageLength;
                        }
                    }
                }
            }

            /// <summary>
            /// Routes one message. Frames shorter than the minimum length are warned about and
            /// dropped. Device events go to the owner's event queue, or are dropped when that queue
            /// is null. Everything else is handled as a reply.
            /// </summary>
            private void OnWebSocketMessage(DeviceRawDataEventArgs e)
            {
                bool flag = e.Data.Length < global::NumericConstants.azw(13);
                if (flag)
                {
                    Tracer.Warning(this.logPrefix + global::StringResources.GetString(83089) + e.Data.Length.ToString() + global::StringResources.GetString(83091));
                }
                else
                {
                    bool flag2 = this.owner.IsDeviceEvent(e.Data[global::NumericConstants.azw(1)]);
                    if (flag2)
                    {
                        BackgroundQueue<DeviceRawDataEventArgs> backgroundQueue = this.owner.eventQueue;
                        if (backgroundQueue != null)
                        {
                            backgroundQueue.Enqueue(e);
                        }
                    }
                    else
                    {
                        this.AddResponse(e.Data);
                    }
                }
            }
            
            /// <summary>
            /// Builds the matching key from two header bytes: the command byte shifted left, ORed
            /// with the counter byte that SendMessage writes. A message and its reply share a key
            /// only if the reply echoes both bytes. Callers check the length first, so both indexes
            /// are in range.
            /// </summary>
            private int GetMessageId(byte[] buf)
            {
                return (int)buf[global::NumericConstants.azw(1)] << global::NumericConstants.azw(17) | (int)buf[global::NumericConstants.azw(9)];
            }

            /// <summary>
            /// Drops this sender's placeholder so that a late reply is discarded, then raises an
            /// error event with the id and the timeout.
            /// </summary>
            private void RaiseTimeoutError(ref Zalbevan2Device.FlashModeState.SendContext context)
            {
                this.pendingResponses.TryRemove(context.messageId, out _);
                this.owner.RaiseErrorEvent(string.Concat(new string[]
                {
                    this.logPrefix,
                    global::StringResources.GetString(83056),
                    context.messageId.ToString(),
                    global::StringResources.GetString(83029),
                    context.timeoutMs.ToString(),
                    global::StringResources.GetString(82984)
                }));
            }
            
            /// <summary>
            /// Resets responseEvent only when no entry holds an untaken reply. If any entry does,
            /// the event stays signaled so that its sender can still wake. It runs under
            /// lockObject, so it cannot interleave with AddResponse storing a reply and setting the
            /// event.
            /// </summary>
            private void ResetResponseEvent()
            {
                lock (this.lockObject)
                {
                    foreach (byte[] pending in this.pendingResponses.Values)
                    {
                        if (pending != null)
                        {
                            return;
                        }
                    }
                    this.responseEvent.Reset();
                }
            }
            
            /// <summary>
            /// Set by Start. SendMessage and the receive handlers dereference it without a null
            /// check.
            /// </summary>
            private Zalbevan2Device owner;
            
            private string logPrefix;
            
            /// <summary>
            /// Wraps within the range set by the constants in SendMessage, and is read and written
            /// only under lockObject.
            /// </summary>
            private byte messageCounter;
            
            /// <summary>
            /// A concurrent dictionary, so SendMessage can read it without taking lockObject.
            /// </summary>
            private readonly ConcurrentDictionary<int, byte[]> pendingResponses;
            
            private readonly ManualResetEvent responseEvent;
            
            private bool flashMode;
            
            /// <summary>
            /// Reassembly area for multipart replies. It is cleared when the multipart command is
            /// sent and handed to the sender once complete.
            /// </summary>
            private readonly byte[] responseBuffer;
            
            /// <summary>
            /// Number of multipart parts received since the last reset.
            /// </summary>
            private int bufferFill;
            
            private readonly object lockObject;

            /// <summary>
            /// Per-call data for SendMessage, kept in a local variable and passed by ref to
            /// RaiseTimeoutError.
            /// </summary>
            [StructLayout(LayoutKind.Auto)]

            private struct SendContext
            {
                public Zalbevan2Device.FlashModeState owner;

                public int messageId;

                public int timeoutMs;
            }
        }
        /// <summary>
        /// Holds touch state for one control and detects long presses. Each pressed finger gets a
        /// deadline in DateTime ticks. A timer checks the deadlines and, for each one that has
        /// passed, calls touchCallback with TouchLongPress and the finger's FingerXM/FingerYM
        /// position, then stops tracking that finger. All access to the deadlines is guarded by
        /// locking pressStartTimes.
        /// </summary>
        private class TouchTracker
        {
            public int ControlId
            {
                get
                {
                    return this.controlId;
                }
            }

            public int FingersDown
            {
                get
                {
                    return this.fingersDown;
                }
                set
                {
                    this.fingersDown = value;
                }
            }

            /// <summary>
            /// The per-finger arrays are indexed by finger id and sized at construction. Only
            /// FingerXM and FingerYM are read in this class, and the setters replace a whole array.
            /// </summary>
            public long[] FingerT1
            {
                get
                {
                    return this.fingerT1Values;
                }
                set
                {
                    this.fingerT1Values = value;
                }
            }

            public int[] FingerX1
            {
                get
                {
                    return this.fingerX1Values;
                }
                set
                {
                    this.fingerX1Values = value;
                }
            }

            public int[] FingerY1
            {
                get
                {
                    return this.fingerY1Values;
                }
                set
                {
                    this.fingerY1Values = value;
                }
            }

            public long[] FingerT2
            {
                get
                {
                    return this.fingerT2Values;
                }
                set
                {
                    this.fingerT2Values = value;
                }
            }

            public int[] FingerX2
            {
                get
                {
                    return this.fingerX2Values;
                }
                set
                {
                    this.fingerX2Values = value;
                }
            }

            public int[] FingerY2
            {
                get
                {
                    return this.fingerY2Values;
                }
                set
                {
                    this.fingerY2Values = value;
                }
            }

            public long[] FingerTM
            {
                get
                {
                    return this.fingerTMValues;
                }
                set
                {
                    this.fingerTMValues = value;
                }
            }

            public int[] FingerXM
            {
                get
                {
                    return this.fingerXMValues;
                }
                set
                {
                    this.fingerXMValues = value;
                }
            }

            public int[] FingerYM
            {
                get
                {
                    return this.fingerYMValues;
                }
                set
                {
                    this.fingerYMValues = value;
                }
            }

            /// <summary>
            /// A System.Timers.Timer starts out disabled, so nothing ticks until
            /// StartLongPressTimer records a finger.
            /// </summary>
            public TouchTracker(int controlId, Action<int, DeviceTouchEventType, int, int, int> touchCallback)
            {
                this.longPressTimer = new System.Timers.Timer();
                this.pressStartTimes = new Dictionary<int, long>();
                this.expiredIds = new List<int>();
                this.fingerT1Values = new long[global::NumericConstants.azw(90)];
                this.fingerX1Values = new int[global::NumericConstants.azw(90)];
                this.fingerY1Values = new int[global::NumericConstants.azw(90)];
                this.fingerT2Values = new long[global::NumericConstants.azw(90)];
                this.fingerX2Values = new int[global::NumericConstants.azw(90)];
                this.fingerY2Values = new int[global::NumericConstants.azw(90)];
                this.fingerTMValues = new long[global::NumericConstants.azw(90)];
                this.fingerXMValues = new int[global::NumericConstants.azw(90)];
                this.fingerYMValues = new int[global::NumericConstants.azw(90)];
                this.controlId = controlId;
                this.touchCallback = touchCallback;
                this.longPressTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.TimerElapsedHandler);
                this.longPressTimer.Interval = global::NumericConstants.azz(16);
                this.longPressTimer.AutoReset = (global::NumericConstants.azw(1) != 0);
            }
            
            /// <summary>
            /// Cancels every pending long press without raising any callbacks.
            /// </summary>
            public void Clear()
            {
                object obj = this.pressStartTimes;
                bool flag = global::NumericConstants.azw(0) != 0;
                try
                {
                    Monitor.Enter(obj, ref flag);
                    this.longPressTimer.Stop();
                    this.pressStartTimes.Clear();
                }
                finally
                {
                    if (flag)
                    {
                        Monitor.Exit(obj);
                    }
                }
            }

            /// <summary>
            /// startTicks must be in DateTime ticks, because OnTimerElapsed compares the deadline
            /// with DateTime.Now.Ticks. The deadline is the start plus a fixed offset, and pressing
            /// the same finger again replaces its deadline.
            /// </summary>
            public void StartLongPressTimer(long startTicks, int fingerId)
            {
                object obj = this.pressStartTimes;
                bool flag = global::NumericConstants.azw(0) != 0;
                try
                {
                    Monitor.Enter(obj, ref flag);
                    this.pressStartTimes[fingerId] = startTicks + global::NumericConstants.azw(248);
                    this.longPressTimer.Start();
                }
                finally
                {
                    if (flag)
                    {
                        Monitor.Exit(obj);
                    }
                }
            }
            
            /// <summary>
            /// Stops the timer once no finger is tracked, so it does not keep ticking with nothing
            /// to check. Removing a finger that is not tracked changes nothing else.
            /// </summary>
            public void StopLongPressTimer(int fingerId)
            {
                object obj = this.pressStartTimes;
                bool flag = global::NumericConstants.azw(0) != 0;
                try
                {
                    Monitor.Enter(obj, ref flag);
                    this.pressStartTimes.Remove(fingerId);
                    bool flag2 = this.pressStartTimes.Count == 0;
                    if (flag2)
                    {
                        this.longPressTimer.Stop();
                    }
                }
                finally
                {
                    if (flag)
                    {
                        Monitor.Exit(obj);
                    }
                }
            }
            
            /// <summary>
            /// Runs on the timer's thread. It waits a bounded time for the lock and skips this
            /// check if the lock is not obtained. The callbacks run while the lock is held.
            /// </summary>
            private void OnTimerElapsed()
            {
                bool lockTaken = global::NumericConstants.azw(0) != 0;
                Monitor.TryEnter(this.pressStartTimes, global::NumericConstants.azw(19), ref lockTaken);
                if (lockTaken)
                {
                    try
                    {
                        long ticks = DateTime.Now.Ticks;
                        // expiredIds is reused on every tick, so it is cleared first to avoid
                        // stopping ids from an earlier tick again.
                        this.expiredIds.Clear();
                        foreach (KeyValuePair<int, long> current in this.pressStartTimes)
                        {
                            if (ticks > current.Value)
                            {
                                int fingerId = current.Key;
                                this.expiredIds.Add(fingerId);
                                // The finger id indexes FingerXM and FingerYM directly, so an id
                                // outside the array size throws here, on the timer thread.
                                this.touchCallback(this.ControlId, DeviceTouchEventType.TouchLongPress, fingerId, this.FingerXM[fingerId], this.FingerYM[fingerId]);
                            }
                        }
                        // Removal happens after the loop because changing a Dictionary during
                        // foreach throws. StopLongPressTimer enters the same monitor again, which
                        // is allowed for the thread that already holds it.
                        foreach (int expiredId in this.expiredIds)
                        {
                            this.StopLongPressTimer(expiredId);
                        }
                    }
                    finally
                    {
                        Monitor.Exit(this.pressStartTimes);
                    }
                }
            }

            private void TimerElapsedHandler(object sender, System.Timers.ElapsedEventArgs e)
            {
                this.OnTimerElapsed();
            }

            private readonly Action<int, DeviceTouchEventType, int, int, int> touchCallback;

            private readonly System.Timers.Timer longPressTimer;

            private readonly Dictionary<int, long> pressStartTimes;

            private readonly List<int> expiredIds;

            private readonly int controlId;

            private int fingersDown;

            private long[] fingerT1Values;

            private int[] fingerX1Values;

            private int[] fingerY1Values;

            private long[] fingerT2Values;

            private int[] fingerX2Values;

            private int[] fingerY2Values;

            private long[] fingerTMValues;

            private int[] fingerXMValues;

            private int[] fingerYMValues;
        }

        /// <summary>
        /// Mutable holder for one touch report. Its properties have private setters, so Set is the
        /// only way to change it, and it updates all four values together.
        /// </summary>
        private class TouchPoint
        {
            private Zalbevan2DeviceControlCode controlCode;

            private int fingerNumber;

            private int posX;

            private int posY;

            public Zalbevan2DeviceControlCode ControlCode
            {
                get
                {
                    return this.controlCode;
                }
                private set
                {
                    this.controlCode = value;
                }
            }

            public int FingerNumber
            {
                get
                {
                    return this.fingerNumber;
                }
                private set
                {
                    this.fingerNumber = value;
                }
            }

            public int X
            {
                get
                {
                    return this.posX;
                }
                private set
                {
                    this.posX = value;
                }
            }
            
            public int Y
            {
                get
                {
                    return this.posY;
                }
                private set
                {
                    this.posY = value;
                }
            }

            public void Set(Zalbevan2DeviceControlCode code, int finger, int x, int y)
            {
                this.ControlCode = code;
                this.FingerNumber = finger;
                this.X = x;
                this.Y = y;
            }
        }
        private partial class MessageTransport
        {
            /// <summary>
            /// Both timeouts are in milliseconds.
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
            /// Creates only the sender, the response cache and the ready event, whose initial state
            /// comes from a constant. device, label and commandQueue stay null after construction.
            /// </summary>
            public MessageTransport()
            {
                this.messageSender = new Zalbevan2DeviceMessageSender();
                this.responseCache = new ConcurrentDictionary<int, byte[]>();
                this.readyEvent = new ManualResetEvent(global::NumericConstants.azw(0) != 0);
            }
        }
    }
}
