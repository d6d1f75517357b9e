/*
 * Gives an enum value's display text, preferring its member's Description attribute over the
 * member name.
 */
namespace Zalbevan
{
    using System;
    using System.ComponentModel;
    using System.Reflection;

    public static class EnumExtensions
    {
        /// <summary>The value's [Description] text, else its name.</summary>
        public static String GetDisplayName(this Enum value)
        {
            var name = value.ToString();
            // Flag combinations such as "A, B" or undefined numbers match no field, so the
            // ToString text is returned.
            var field = value.GetType().GetField(name, BindingFlags.Public | BindingFlags.Static);
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }
    }
}
