namespace Zalbevan
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// The label shown for an enum value (a device model's name, for example), where it differs
    /// from the member name; <see cref="EnumExtensions.GetDisplayName"/> reads it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DisplayNameAttribute : DescriptionAttribute
    {
        public DisplayNameAttribute(String displayName)
            : base(displayName)
        {
        }
    }
}
