namespace Zalbevan.Tests.Plugins
{
    using Xunit;

    /// <summary>
    /// Action names as profiles and devices keep them: "Plugin___Action___Parameter~~~State".
    /// </summary>
    public class ActionStringTests
    {
        [Fact]
        public void PartsAreReadAndWrittenBack()
        {
            var action = new ActionString("DefaultMac___volume___left___right~~~On");

            Assert.Equal("DefaultMac", action.PluginName);
            Assert.Equal("volume", action.ActionName);
            Assert.Equal("left___right", action.ActionParameter);
            Assert.Equal("On", action.ActionState);
            Assert.Equal("DefaultMac___volume___left___right~~~On", action.ToString());
            Assert.Equal("DefaultMac___volume", ActionString.WithNoParameter(action.ToString()));
            Assert.Equal("DefaultMac___volume___left___right~~~*", ActionString.SetStateName(action.ToString(), "*"));
        }

        [Fact]
        public void ANameWithoutPluginOrParameterIsTheActionAlone()
        {
            var action = new ActionString("OpenFolder");
            Assert.Equal("", action.PluginName);
            Assert.Equal("OpenFolder", action.ActionName);
            Assert.False(action.HasParameter);
            Assert.Equal("Generic___Pause", ActionString.ToString("Generic", "Pause", ""));
        }

        [Fact]
        public void NoActionAndEmptyNamesAreNotActions()
        {
            Assert.True(ActionString.IsNoAction(null));
            Assert.True(ActionString.IsNoAction(ActionString.NoAction));
            Assert.False(ActionString.TryGetValidAction(ActionString.NoAction, out _));
            Assert.False(ActionString.TryGetValidAction("Plugin___", out _));
            Assert.True(ActionString.TryGetNonEmptyAction("Plugin___", out _));
            Assert.True(ActionString.TryGetValidAction("Plugin___Action", out var valid) && valid.IsAction());
        }

        [Fact]
        public void ResetCommandsAreNamedAfterTheirAdjustment()
        {
            var reset = new ActionString("DefaultMac___volume").ToResetAction();
            Assert.True(reset.IsResetAction());
            Assert.Equal("volume", PluginAction.RemoveResetPrefix(reset.ActionName));
            Assert.Equal(reset, reset.ToResetAction());
            Assert.Equal(new ActionString("defaultmac___VOLUME"), new ActionString("DefaultMac___volume"));
        }
    }
}
