namespace Zalbevan.Tests.Devices
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;

    using Xunit;

    using Zalbevan.Devices.Zalbevan2Devices;

    /// <summary>
    /// The rules device input rests on: held buttons (long press, auto-repeat), the generic wheel
    /// tool's turns and taps, and the kinds of device a request or a plugin names.
    /// </summary>
    public class DeviceInputTests
    {
        [Fact]
        public void HeldButtonTicksAfterTheLongPressTimeAndShortPressDoesNot()
        {
            var ticks = new ConcurrentQueue<(UInt64 Id, Boolean IsHeld, Boolean IsRepeating, Int32 Count, Object State)>();
            var repeater = new DevicePressEventRepeater((id, isHeld, isRepeating, count, state) => ticks.Enqueue((id, isHeld, isRepeating, count, state)));

            repeater.Start(DateTime.Now.Ticks, 7, "short");
            Assert.Equal(0, repeater.Stop(7));

            repeater.Start(DateTime.Now.Ticks, 9, "held");
            Thread.Sleep(DevicePressEventRepeater.LongPressMilliseconds + 3 * DevicePressEventRepeater.RepeatIntervalMilliseconds);
            var count = repeater.Stop(9);
            Thread.Sleep(2 * DevicePressEventRepeater.RepeatIntervalMilliseconds);

            var all = ticks.ToArray();
            Assert.True(count >= 2, $"ticks: {count}");
            Assert.Equal(count, all.Length);
            Assert.All(all, t => Assert.Equal((9UL, true, "held"), (t.Id, t.IsHeld, (String)t.State)));
            Assert.False(all[0].IsRepeating);
            Assert.True(all[1].IsRepeating);
            Assert.Equal(count, all[^1].Count);
        }

        [Fact]
        public void GenericWheelToolTurnsItsAdjustmentAndRunsTheTappedAction()
        {
            var tool = new WheelToolGeneric();
            tool.Init(null, null, null, new Dictionary<String, String>
            {
                [WheelToolGeneric.AdjustmentNameParameter] = "Volume",
                [WheelToolGeneric.ActionNamesParameter] = "Play\u20acNext\u20acMute\u20acPrevious",
            });
            var requests = new List<(String, Int32)>();
            tool.ExecuteRequest += (_, e) => requests.Add((e.ActionName, e.ValueDiff));

            tool.ProcessEncoderEvent(new DeviceEncoderEvent(0, DeviceType.ZalbevanLive, "d", 0, 0, -3));
            tool.ProcessEncoderEvent(new DeviceEncoderEvent(0, DeviceType.ZalbevanLive, "d", 0, 0, 0));
            // Sectors run clockwise from the top: right of the middle is the second action.
            tool.ProcessTouchEvent(new DeviceTouchEvent(0, DeviceType.ZalbevanLive, "d", 0, 0, DeviceTouchEventType.Tap, 0, 230, 120, 0, 0));
            // The middle holds the adjustment, not an action.
            tool.ProcessTouchEvent(new DeviceTouchEvent(0, DeviceType.ZalbevanLive, "d", 0, 0, DeviceTouchEventType.Tap, 0, 121, 119, 0, 0));

            Assert.Equal(new[] { ("Volume", -3), ("Next", 0) }, requests);
            Assert.True(tool.HasAction("mute"));
            Assert.False(tool.HasAction("Stop"));
        }

        [Fact]
        public void DeviceTypesReadFromRequestsAndTheirFamilies()
        {
            Assert.Equal(DeviceType.ZalbevanLiveS, "zalbevanlives".ToDeviceType());
            Assert.Equal(DeviceType.Zalbevan70, ((UInt32)DeviceType.Zalbevan70).ToString().ToDeviceType());
            Assert.Equal(DeviceType.All, "nonsense".ToDeviceType(DeviceType.All));

            Assert.True(DeviceType.ZalbevanCt.IsZalbevanCtFamily());
            Assert.True(DeviceType.RadialMenu72.IsZalbevanExtendedFamily());
            Assert.True(DeviceType.Zalbevan1a.IsZalbevanOriginalFamily());
            Assert.False((DeviceType.ZalbevanCt | DeviceType.Zalbevan70).IsZalbevanCtFamily());
            Assert.False((DeviceType.ZalbevanCt | DeviceType.ZalbevanLive).IsSingleDevice());
            Assert.True(DeviceType.None.IsSingleDeviceOrNone());
        }
    }
}
