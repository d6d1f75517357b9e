/*
 * Pairs a canvas area with its image bytes. AreEqual treats containment as equality: it is true
 * when the left area fully covers the right one, and false when left or its area is null.
 */
using System;
using EvteFen.CanvasDrawing;

internal class DrawnImage
{
    private readonly CanvasArea _area;
    private readonly Byte[] _imageBytes;

    public CanvasArea Area => this._area;

    public Byte[] ImageBytes => this._imageBytes;

    public DrawnImage(CanvasArea area, Byte[] bytes)
    {
        this._area = area;
        this._imageBytes = bytes;
    }

    public Boolean Covers(DrawnImage that) => this.Area.Covers(that?.Area);

    public static Boolean AreEqual(DrawnImage left, DrawnImage right) => left?.Area == null ? false : left.Covers(right);
}
