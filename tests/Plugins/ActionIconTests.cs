namespace Zalbevan.Tests.Plugins
{
    using global::EvteFen;

    using SkiaSharp;

    using Xunit;

    /// <summary>
    /// Action icons as profiles keep them (JSON) and as devices show them (drawn).
    /// </summary>
    public class ActionIconTests
    {
        [Fact]
        public void IconIsKeptAsJsonAndDrawnWithItsParts()
        {
            BitmapImage square;
            using (var builder = new BitmapBuilder(10, 10))
            {
                builder.Clear(new BitmapColor(0, 255, 0));
                square = builder.ToImage();
            }

            var icon = ActionIcon.Create(ActionIconType.ImageAndText);
            icon.BackgroundColor = new BitmapColor(0xFF0000FF);
            icon.SetImage(square);
            icon.SetText("Mute");
            icon.SetTextColor(BitmapColor.White);

            Assert.True(ActionIcon.TryParse(Newtonsoft.Json.JsonConvert.SerializeObject(icon), out var read));
            Assert.True(read.HasImage() && read.HasText());
            Assert.True(read.TryGetTextItem(out var text) && text.Text == "Mute" && text.TextColor.ARGB == 0xFFFFFFFF);
            Assert.Equal(0xFF0000FFu, read.BackgroundColor.ARGB);

            var image = ActionIconBuilder.CreateImage(PluginImageSize.Width90, read, ActionImageBuilderFlags.None);
            using var pixels = SKBitmap.Decode(image.ToArray());
            // The image part fills the top 70 % (scaled up, centred), the background shows at the sides.
            Assert.Equal(new SKColor(0, 255, 0), pixels.GetPixel(45, 30));
            Assert.Equal(new SKColor(0, 0, 255), pixels.GetPixel(2, 30));
        }

        [Fact]
        public void ModifiedCopyTakesOnlyTheChosenFeatures()
        {
            var template = ActionIcon.Create(new BitmapColor(0xFFFFFFFF).ToString(), BitmapColor.White, BitmapColor.Black);
            var changes = ActionIcon.Create("New", new BitmapColor(0xFFFF0000), new BitmapColor(0xFF00FF00));

            var copy = template.CreateModifiedCopy(changes, ActionIconModifiableFeatures.Text | ActionIconModifiableFeatures.BackgroundColor);

            Assert.True(copy.TryGetTextItem(out var text));
            Assert.Equal("New", text.Text);
            Assert.Equal(0xFFFFFFFFu, text.TextColor.ARGB);
            Assert.Equal(0xFF00FF00u, copy.BackgroundColor.ARGB);
            Assert.False(ActionIcon.TryParse("{ \"items\": [ { \"itemType\": \"sound\" } ] }", out _));
        }
    }
}
