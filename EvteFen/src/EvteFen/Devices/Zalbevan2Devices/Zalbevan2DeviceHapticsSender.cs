/*
 * Builds and sends per-button haptic event records for a Zalbevan2Device. Update picks one row
 * from six parallel tables using the device's waveform index. AddButtonEvent queues 19-byte
 * records built from that row into a shared list. Send packs the queued records into one request
 * through the device's MessageSender and empties the list before checking the reply.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;

    public class Zalbevan2DeviceHapticsSender
    {
        private readonly Zalbevan2Device device;
        private bool enabled;
        private int vibrationId;
        private int delay;
        private int durationLimit;
        private int feedbackId;
        private int feedbackDelay;
        private int feedbackDurationLimit;
        private readonly List<byte[]> buttonEvents = new List<Byte[]>();

        public Zalbevan2DeviceHapticsSender(Zalbevan2Device device, int waveformIndex)
        {
            this.device = device;
            // Instance field initializers, including the tables below, run before this constructor
            // body, so Update can already index them here.
            this.Update(waveformIndex);
        }

        private readonly int[] vibrationIds = { 0, 1, 2, 3, 4, 14, 15, 1 };
        private readonly int[] delays =           { 5, 5, 5, 5, 5, 5, 5, 10 };
        private readonly int[] durationLimits =   { 0, 44, 4, 0, 0, 0, 0, 10 };
        private readonly int[] feedbackIds =          { 6, 128, 128, 128, 128, 128, 128,   128 };
        private readonly int[] feedbackDelays =       { 0, 0,   0,   0,   0,   0,   0,     0 };
        private readonly int[] feedbackDurationLimits = { 9, 25,  25,  25,  25,  25,  25,   24 };

        public void Update(int waveformIndex = -1)
        {
            if (waveformIndex < 0)
            {
                waveformIndex = this.device.GetVibraWaveformIndex();
            }

            // After the decrement, inputs 1 to 8 select rows 0 to 7 and 9 or more disables; for
            // example 2 selects row 1: vibration 1, delay 5, limit 44, feedback 128, feedback
            // delay 0, feedback limit 25.
            waveformIndex--; // No effect at 0

            this.enabled = (waveformIndex >= 0 && waveformIndex < this.vibrationIds.Length);

            if (!this.enabled)
            {
                return;
            }

            this.vibrationId = this.vibrationIds[waveformIndex];
            this.delay = this.delays[waveformIndex];
            this.durationLimit = this.durationLimits[waveformIndex];
            this.feedbackId = this.feedbackIds[waveformIndex];
            this.feedbackDelay = this.feedbackDelays[waveformIndex];
            this.feedbackDurationLimit = this.feedbackDurationLimits[waveformIndex];
        }

        public void AddButtonEvent(int buttonId)
        {
            if (!this.enabled)
            {
                return;
            }
            // Queues two records per button: event 0 carries the vibration settings and event 1
            // the feedback settings.
            this.AddButtonEvent(buttonId, 0, this.vibrationId, this.delay, this.durationLimit);
            this.AddButtonEvent(buttonId, 1, this.feedbackId, this.feedbackDelay, this.feedbackDurationLimit);
        }

        public void AddButtonEvent(int buttonId, int eventId, int hapticId, int delay, int durationLimit)
        {
            // Record layout: byte 0 is the button, byte 1 the event, byte 3 the delay, byte 4 the
            // limit and byte 9 the haptic id; every other byte stays zero and each value keeps
            // only its low 8 bits.
            var message = new Byte[19];

            message[0] = (Byte)buttonId;
            message[1] = (Byte)eventId;
            message[9] = (Byte)hapticId;
            message[3] = (Byte)delay;
            message[4] = (Byte)durationLimit;

            this.buttonEvents.Add(message);
        }

        public Boolean SendClear() => this.device.ClearHapticButtonEvents();

        public Boolean Send()
        {
            if (this.device.GetVibraWaveformIndex() == 0)
            {
                return false;
            }

            var messageLength = (Byte)this.buttonEvents.Count;
            if (messageLength == 0)
            {
                return true;
            }

            // The size is 20 plus 19 per record, so two records give 58 bytes, and bytes never
            // written stay zero.
            var request = this.device.MessageSender.CreateRequest(21, 20 + (messageLength * 19));

            request.Append8(0x79);
            request.Append8(0x00);
            request.Append8(messageLength);

            for (var i = 0; i < messageLength; i++)
            {
                request.Append(this.buttonEvents[i]);
            }

            // The queue is cleared before the reply is checked, so its records are dropped even
            // when the send reports failure.
            this.buttonEvents.Clear();

            return this.device.MessageSender.SendAndReceive(request, 247).CheckLengthAndStatus(4, 3);
        }
    }
}
