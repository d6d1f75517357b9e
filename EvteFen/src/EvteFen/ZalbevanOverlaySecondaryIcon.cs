namespace EvteFen
{
    /// <summary>
    /// The small icon the overlay shows beside an adjustment's value. None is 0 and the others run
    /// 1, 2 ... in this order: the overlay loads their images in this order and shows icon n - 1.
    /// </summary>
    public enum ZalbevanOverlaySecondaryIcon
    {
        None = 0,
        ArrowUp = 1,
        ArrowDown = 2,
        Left = 3,
        Right = 4,
    }
}
