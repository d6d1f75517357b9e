namespace Zalbevan.Tests.Plugins
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;

    using MacFrameworks;

    using Xunit;

    using Zalbevan.Tests.Native;

    /// <summary>
    /// The default macOS plugin loaded from its assembly as the service loads it, its actions run
    /// through the native layer over the framework stand-ins.
    /// </summary>
    [Collection("Native layer")]
    public class DefaultPluginTests
    {
        /// <summary>
        /// Every plugin these tests load is bound to this native API from the shared fixture.
        /// </summary>
        private readonly INativeApi _nativeApi;

        public DefaultPluginTests(NativeAppMacFixture fixture) => this._nativeApi = fixture.NativeApi;

        private Plugin LoadDefaultPlugin()
        {
            var pluginFilePath = Path.Combine(AppContext.BaseDirectory, "DefaultMacPlugin.dll");
            var plugin = PluginLoader.LoadFromFile(pluginFilePath, true, this._nativeApi, out _);
            // Actions are queried only after TryLoad succeeds; a false result fails the test here
            // rather than at a later lookup.
            Assert.True(plugin.TryLoad());
            return plugin;
        }

        /// <summary>
        /// Waits for what the stand-ins record from now on.
        /// </summary>
        internal static MacHostEntry WaitForNew(BlockingCollection<MacHostEntry> recorded, String kind, String detailPart)
        {
            // The deadline is fixed once and the remaining time is recomputed for each take,
            // clamped to zero so TryTake never gets a negative timeout; with 3 s left a take waits
            // at most 3 s.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (recorded.TryTake(out var entry, until - DateTime.UtcNow > TimeSpan.Zero ? until - DateTime.UtcNow : TimeSpan.Zero))
            {
                // Entries that do not match are taken and dropped, so a later wait cannot see
                // them.
                if (entry.Kind == kind && entry.Detail.Contains(detailPart))
                {
                    return entry;
                }
            }

            return null;
        }

        [Fact]
        public void DefaultPluginLoadsItsActionsAndRunsACommandThroughTheNativeLayer()
        {
            var recorded = new BlockingCollection<MacHostEntry>();
            // Subscribed before loading, so entries raised while the plugin loads are queued too.
            Action<MacHostEntry> record = recorded.Add;
            MacHost.Recorded += record;
            var plugin = this.LoadDefaultPlugin();

            Assert.Equal("DefaultMac", plugin.Name);
            // The && short-circuits, so volume is read only when the lookup found it.
            Assert.True(plugin.TryGetAction("volume", out var volume) && !volume.IsCommand);
            Assert.Equal(GenericActions.DesktopSuperGroupName, volume.SuperGroupName);
            Assert.Contains(plugin.GetActions(), a => a.Name == "AppleScriptInlineDynamicAction" && a is ActionEditorCommand);

            try
            {
                plugin.EnqueueCommand(new ActionString("DefaultMac", "playpause"), null);
                // The play key (NX_KEYTYPE_PLAY, 16, in data1's high bits) is posted as a system-defined media key event.
                Assert.NotNull(WaitForNew(recorded, "CGEventPost", "SystemDefined subtype=8 data1=0x10"));

                var parameters = new ActionEditorActionParameters();
                parameters.Parameters["script"] = "tell application \"Finder\" to activate";
                plugin.EnqueueCommand(new ActionString("DefaultMac", "AppleScriptInlineDynamicAction"), parameters);
                Assert.NotNull(WaitForNew(recorded, "NSAppleScript.Execute", "tell application \"Finder\" to activate"));
            }
            finally
            {
                MacHost.Recorded -= record;
                plugin.TryUnload();
            }
        }

        [Fact]
        public void AppleScriptFileActionCallsItsSubroutineWithTheArguments()
        {
            var recorded = new BlockingCollection<MacHostEntry>();
            Action<MacHostEntry> record = recorded.Add;
            MacHost.Recorded += record;
            var plugin = this.LoadDefaultPlugin();
            // The GUID in N format gives each run its own file name.
            var scriptPath = Path.Combine(Path.GetTempPath(), $"zb-{Guid.NewGuid():N}.scpt");
            File.WriteAllText(scriptPath, "on Greet(a, b)\nend Greet");
            try
            {
                var parameters = new ActionEditorActionParameters();
                parameters.Parameters["applescript-filepath"] = scriptPath;
                parameters.Parameters["applescript-subroutine"] = "Greet";
                // The expected detail shows each comma-separated argument becoming an AppleScript
                // string, with embedded quotes escaped: Hello gives "Hello" and "World" gives
                // "\"World\"".
                parameters.Parameters["applescript-arguments"] = "Hello, \"World\"";
                // ExecuteCommand reports success as its return value, unlike EnqueueCommand.
                Assert.True(plugin.ExecuteCommand("ExecuteAppleScript", null, parameters));
                Assert.NotNull(WaitForNew(recorded, "NSAppleScript.Execute", $"tell (load script (POSIX file \"{scriptPath}\")) to Greet(\"Hello\", \"\\\"World\\\"\")"));
            }
            finally
            {
                MacHost.Recorded -= record;
                plugin.TryUnload();
                // The script is deleted only after the plugin is unloaded.
                File.Delete(scriptPath);
            }
        }

        [Fact]
        public void UnknownActionsAndFailingActionsReportFailure()
        {
            var plugin = this.LoadDefaultPlugin();

            // An unknown command name gives false rather than an exception.
            Assert.False(plugin.ExecuteCommand("nosuchcommand", null, null));
            // The AppleScript file action fails for a file that is not there, without running it.
            var parameters = new ActionEditorActionParameters();
            parameters.Parameters["applescript-filepath"] = "/nonexistent/script.scpt";
            Assert.False(plugin.ExecuteCommand("ExecuteAppleScript", null, parameters));

            // Loaded plugins' actions are found by full name (wheel tools look them up so), until unloaded.
            Assert.NotNull(PluginAction.GetAction("DefaultMac___volume"));
            // The full name is the plugin name, three underscores, then the action name.
            plugin.TryUnload();
            Assert.Null(PluginAction.GetAction("DefaultMac___volume"));
        }
    }
}
