namespace Zalbevan.Tests.Native
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Threading;

    using BeldaZo.Native;

    using MacFrameworks;

    using NativeMac.Native;

    using Xunit;

    /// <summary>
    /// The macOS native layer as the service starts it: NativeAppMac with its GUI, started (helper
    /// process launched and connected, process events on), over the framework stand-ins.
    /// </summary>
    public sealed class NativeAppMacFixture : IDisposable
    {
        public NativeAppMacFixture()
        {
            // A port of its own, so that other runs on this machine don't take the helper's connection.
            if (Environment.GetEnvironmentVariable(NativeServiceWebSocketMessageHandler.PortVariable) == null)
            {
                Environment.SetEnvironmentVariable(NativeServiceWebSocketMessageHandler.PortVariable, ConfigApi.ConfigApiService.FreePort().ToString());
            }

            this.NativeApi = new NativeAppMac(new NativeGui());
            this.NativeApi.Start();

            // The helper process connects on its own: wait for it, as the user would before recording.
            var handler = (NativeServiceMessageHandler)typeof(NativeAppMac)
                .GetField("_nativeServiceWebSocketMessageHandler", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(this.NativeApi);
            for (var i = 0; i < 300 && !handler.IsNativeServiceConnected; i++)
            {
                Thread.Sleep(50);
            }
        }

        public NativeAppMac NativeApi { get; }

        public void Dispose() => this.NativeApi.Stop();

        /// <summary>Waits for the next item the events put in the queue.</summary>
        public static T Next<T>(BlockingCollection<T> items, Int32 timeoutMilliseconds = 10000)
        {
            Assert.True(items.TryTake(out var item, timeoutMilliseconds), $"no {typeof(T).Name} within {timeoutMilliseconds} ms");
            return item;
        }

        /// <summary>The user types a key: the helper stand-in reads it from its keys file.</summary>
        public static void UserTypesKey(Int32 macKeyCode, Int32 modifierFlags, String characters, String keyboardLayoutId)
            => File.AppendAllText(Path.Combine(Helpers.GetZalbevanTempDirectory(), "NativeService.Mac.keys"),
                                  $"{macKeyCode}\t{modifierFlags}\t{characters}\t{characters}\t{keyboardLayoutId}\t{keyboardLayoutId}\n");
    }

    [CollectionDefinition("Native layer")]
    public sealed class NativeLayerCollection : ICollectionFixture<NativeAppMacFixture>
    {
    }
}
