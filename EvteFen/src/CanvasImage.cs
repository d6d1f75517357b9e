/*
 * Holds encoded image bytes together with the canvas area they fill, and compares two images by
 * whether one area contains the other.
 */
using EvteFen.CanvasDrawing;

internal class CanvasImage
{
    private readonly CanvasArea area;

    private readonly byte[] imageBytes;

    public CanvasArea Area => this.area;

    public byte[] ImageBytes => this.imageBytes;

    public CanvasImage(CanvasArea area, byte[] imageBytes)
    {
        this.area = area;
        this.imageBytes = imageBytes;
    }

    public bool Covers(CanvasImage that) => this.Area.Covers(that?.Area);
    /// <summary>
    /// True when left has an area that contains right's area; a null right also gives true.
    /// </summary>
    public static bool AreEqual(CanvasImage left, CanvasImage right) => (left?.Area != null) && left.Covers(right);
}
