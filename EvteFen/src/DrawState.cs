/// <summary>
/// Holds a snapshot of drawing settings: image rotation, function and keyboard mode flags, a
/// default-application lock flag, a top-profile flag and a set of draw flags. Fields change only
/// through Set, CopyFrom or Reset. The state counts as valid only while its draw flags are
/// non-zero.
/// </summary>
internal class DrawState
{
    public Zalbevan.BitmapRotation ImageRotation
    {
        get
        {
            return this.imageRotation;
        }
        private set
        {
            this.imageRotation = value;
        }
    }

    public bool IsFunctionPressed
    {
        get
        {
            return this.isFunctionPressed;
        }
        private set
        {
            this.isFunctionPressed = value;
        }
    }

    public bool IsKeyboardMode
    {
        get
        {
            return this.isKeyboardMode;
        }
        private set
        {
            this.isKeyboardMode = value;
        }
    }

    public bool IsDefaultApplicationLocked
    {
        get
        {
            return this.isDefaultApplicationLocked;
        }
        private set
        {
            this.isDefaultApplicationLocked = value;
        }
    }

    public DrawFlagSet DrawFlags
    {
        get
        {
            return this.drawFlags;
        }
        private set
        {
            this.drawFlags = value;
        }
    }

    /// <summary>
    /// Zero draw flags mark the state as empty; any set flag makes it valid.
    /// </summary>
    public bool IsValid => this.DrawFlags != 0;

    public bool IsTopProfileState
    {
        get
        {
            return this.isTopProfileState;
        }
        private set
        {
            this.isTopProfileState = value;
        }
    }

    public void CopyFrom(DrawState other)
    {
        // Takes rotation, function, keyboard mode and flags from other, but passes this instance's
        // own lock and top-profile values back into Set, so those two stay unchanged. A null other
        // throws a NullReferenceException.
        this.Set(other.ImageRotation, other.IsFunctionPressed, other.IsKeyboardMode, this.IsDefaultApplicationLocked, this.IsTopProfileState, other.DrawFlags);
    }

    public void Reset()
    {
        // Clears only the flags, which turns IsValid false; rotation and the booleans keep their
        // last values until the next Set or CopyFrom.
        this.DrawFlags = 0;
    }

    public void Set(Zalbevan.BitmapRotation rotation, bool functionPressed, bool keyboardMode, bool defaultApplicationLocked, bool topProfileState, DrawFlagSet flags)
    {
        // Overwrites every field, and no assignment depends on another, so their order has no
        // effect.
        this.ImageRotation = rotation;
        this.DrawFlags = flags;
        this.IsFunctionPressed = functionPressed;
        this.IsTopProfileState = topProfileState;
        this.IsKeyboardMode = keyboardMode;
        this.IsDefaultApplicationLocked = defaultApplicationLocked;
    }

    public override string ToString()
    {
        // Puts IsValid first, then the other fields with DrawFlags last, joined by separator text
        // looked up from StringResources.
        return $"{this.IsValid}{StringResources.GetString(97804)}{this.ImageRotation}{StringResources.GetString(97804)}{this.IsFunctionPressed}{StringResources.GetString(97804)}{this.IsKeyboardMode}{StringResources.GetString(97804)}{this.IsDefaultApplicationLocked}{StringResources.GetString(97804)}{this.IsTopProfileState}{StringResources.GetString(97611)}{this.DrawFlags}{StringResources.GetString(97653)}";
    }

    private Zalbevan.BitmapRotation imageRotation;

    private bool isFunctionPressed;

    private bool isKeyboardMode;

    private bool isDefaultApplicationLocked;

    private DrawFlagSet drawFlags;

    private bool isTopProfileState;
}
