/*
 * Holds one snapshot of rendering inputs: image rotation, several key and mode flags, and draw
 * flags. Set overwrites every field at once, Reset lowers only the draw flags to a stored
 * baseline, and IsValid checks whether the flags sit above that same baseline.
 */
using System.Linq;
using Zalbevan;

internal class RenderState
{
    public BitmapRotation ImageRotation { get; private set; }

    public bool IsFunctionPressed { get; private set; }

    public bool IsKeyboardMode { get; private set; }

    public bool IsDefaultApplicationLocked { get; private set; }

    public DrawFlags DrawFlags { get; private set; }

    public bool IsTopProfileState { get; private set; }

    /// <summary>
    /// Compares as unsigned, so after Reset the flags equal the baseline and IsValid is false until
    /// Set or CopyFrom stores a larger value.
    /// </summary>
    public bool IsValid => (uint)this.DrawFlags > (uint)EmbeddedData.GetIntValue(0);

    public void CopyFrom(RenderState other) => this.Set(other.ImageRotation, other.IsFunctionPressed, other.IsKeyboardMode, this.IsDefaultApplicationLocked, this.IsTopProfileState, other.DrawFlags);

    /// <summary>
    /// Leaves rotation and the boolean states as they were.
    /// </summary>
    public void Reset() => this.DrawFlags = (DrawFlags)EmbeddedData.GetIntValue(0);

    public void Set(BitmapRotation imageRotation, bool isFunctionPressed, bool isKeyboardMode, bool isDefaultApplicationLocked, bool isTopProfileState, DrawFlags drawFlags)
    {
        this.ImageRotation = imageRotation;
        this.IsFunctionPressed = isFunctionPressed;
        this.IsKeyboardMode = isKeyboardMode;
        this.IsDefaultApplicationLocked = isDefaultApplicationLocked;
        this.IsTopProfileState = isTopProfileState;
        this.DrawFlags = drawFlags;
    }

    /// <summary>
    /// Joins the fields with looked-up separator strings, with validity first and draw flags last.
    /// </summary>
    public override string ToString() => $"{this.IsValid}{StringResources.Lookup(88216)}{this.ImageRotation}{StringResources.Lookup(88216)}{this.IsFunctionPressed}{StringResources.Lookup(88216)}{this.IsKeyboardMode}{StringResources.Lookup(88216)}{this.IsDefaultApplicationLocked}{StringResources.Lookup(88216)}{this.IsTopProfileState}{StringResources.Lookup(88219)}{this.DrawFlags}{StringResources.Lookup(88815)}";
}
