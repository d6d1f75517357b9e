namespace Zalbevan
{
    using System;

    /// <summary>
    /// A key with the modifier keys held with it: a keyboard shortcut.
    /// </summary>
    public struct KeyboardKey : IEquatable<KeyboardKey>
    {
        public KeyboardKey(VirtualKeyCode virtualKeyCode, ModifierKey modifierKey)
        {
            this.VirtualKeyCode = virtualKeyCode;
            this.ModifierKey = modifierKey;
        }

        public VirtualKeyCode VirtualKeyCode { get; }

        public ModifierKey ModifierKey { get; }

        public Boolean Equals(KeyboardKey other) => this.VirtualKeyCode == other.VirtualKeyCode && this.ModifierKey == other.ModifierKey;

        public override Boolean Equals(Object obj) => obj is KeyboardKey other && this.Equals(other);

        public override Int32 GetHashCode() => ((Int32)this.VirtualKeyCode << 8) ^ (Int32)this.ModifierKey;

        public override String ToString() => this.ModifierKey == ModifierKey.None ? $"{this.VirtualKeyCode}" : $"{this.ModifierKey}+{this.VirtualKeyCode}";
    }

    /// <summary>
    /// How a plugin's keyboard shortcuts are sent: the delays in milliseconds.
    /// </summary>
    public class KeyboardShortcutSettings
    {
        /// <summary>How long the keys of one shortcut stay pressed.</summary>
        public Int32 DelayBetweenKeyDownAndUp { get; set; }

        /// <summary>The pause after each shortcut of a series.</summary>
        public Int32 DelayBetweenShortcuts { get; set; }

        /// <summary>False: only the key-down events are sent.</summary>
        public Boolean SendKeyUpEvent { get; set; } = true;
    }
}
