/*
 * Queues five-byte haptic button events and sends them to the device in one request. Update picks
 * one row from six parallel waveform tables, the one-argument AddButtonEvent turns that row into
 * two queued events per button, and Send packs every queued event into a type 0x87 request,
 * empties the queue and checks the reply received for type 0xED. The one-argument AddButtonEvent
 * queues nothing unless validVibrationIndex is true, and Update is what sets it.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;

    public class Zalbevan2DeviceHapticsSender
    {
        private readonly Zalbevan2Device device;

        /// <summary>
        /// True only when the last Update found the waveform index inside the tables; while false,
        /// AddButtonEvent(buttonId) does nothing.
        /// </summary>
        private Boolean validVibrationIndex;
        private Int32 wValType0;
        private Int32 bValType0;
        private Int32 durType0;
        private Int32 wValType1;
        private Int32 bValType1;
        private Int32 durType1;
        /// <summary>
        /// Pending five-byte event records, kept in the order they were added until Send copies and
        /// clears them.
        /// </summary>
        private readonly List<Byte[]> hapticEvents;
        /// <summary>
        /// The six tables are read with the same row index, but Update checks bounds only against
        /// this one, so each of the others must be at least as long.
        /// </summary>
        private readonly Int32[] wValType0Table;
        private readonly Int32[] bValType0Table;
        private readonly Int32[] durType0Table;
        private readonly Int32[] wValType1Table;
        private readonly Int32[] bValType1Table;
        private readonly Int32[] durType1Table;

        /// <summary>
        /// Passing a negative value, the default -1 included, reads the current index from the
        /// device instead.
        /// </summary>
        public void Update(Int32 waveformIndex = -1)
        {
            if (waveformIndex < 0)
            {
                waveformIndex = this.device.GetVibraWaveformIndex();
            }
            // Waveform indexes are 1-based; for example index 1 selects row 0, while index 0
            // becomes -1 and is rejected as invalid.
            waveformIndex -= 1;
            // On an invalid index the six cached values keep their previous contents but are
            // unused because the flag is false.
            this.validVibrationIndex = waveformIndex >= 0 && waveformIndex < this.wValType0Table.Length;
            if (this.validVibrationIndex)
            {
                this.wValType0 = this.wValType0Table[waveformIndex];
                this.bValType0 = this.bValType0Table[waveformIndex];
                this.durType0 = this.durType0Table[waveformIndex];
                this.wValType1 = this.wValType1Table[waveformIndex];
                this.bValType1 = this.bValType1Table[waveformIndex];
                this.durType1 = this.durType1Table[waveformIndex];
            }
        }

        public void AddButtonEvent(Int32 buttonId)
        {
            if (this.validVibrationIndex)
            {
                // Event 0 takes the type 0 row values and event 1 the type 1 values, so each
                // button gets two records.
                this.AddButtonEvent(buttonId, 0, this.wValType0, this.bValType0, this.durType0);
                this.AddButtonEvent(buttonId, 1, this.wValType1, this.bValType1, this.durType1);
            }
        }

        public void AddButtonEvent(
            Int32 buttonId,
            Int32 eventId,
            Int32 hapticId,
            Int32 delay,
            Int32 durationLimit)
        {
            const Int32 eventLength = 5;
            var hapticEventBytes = new Byte[eventLength];

            // Each value is cast to a byte, keeping only its low 8 bits; for example 300 is stored
            // as 44.
            hapticEventBytes[0] = (Byte)buttonId;
            hapticEventBytes[1] = (Byte)eventId;
            hapticEventBytes[2] = (Byte)hapticId; // Haptic type
            hapticEventBytes[3] = (Byte)delay; // Delay
            hapticEventBytes[4] = (Byte)durationLimit; // Duration limit

            this.hapticEvents.Add(hapticEventBytes);
        }

        public Boolean SendClear() => this.device.ClearHapticButtonEvents();

        public Boolean Send()
        {
            // A waveform index of 0 makes Send fail without sending and leaves the queue
            // untouched.
            if (this.device.GetVibraWaveformIndex() == 0)
            {
                return false;
            }
            var eventCount = (Byte)this.hapticEvents.Count;
            if (eventCount == 0)
            {
                // An empty queue counts as success and nothing is sent.
                return true;
            }
            // The length is 3 bytes that the request writes itself, 3 appended header bytes and 5
            // per event; two events give 6 + 10 = 16.
            var request = this.device.MessageSender.CreateRequest(0x87, 6 + (eventCount * 5));
            request.Append8(0xA5);
            request.Append8(0x00);
            request.Append8(eventCount);
            for (var i = 0; i < eventCount; i++)
            {
                request.Append(this.hapticEvents[i]);
            }
            // The queue is emptied before the exchange, so its events are gone whatever the reply
            // says.
            this.hapticEvents.Clear();

            var response = this.device.MessageSender.SendAndReceive(request, 0xED);

            // Success needs a reply of exactly 4 bytes whose byte 3 is 0x01.
            return response.CheckLengthAndStatus(4, 3);
        }
    }
}
