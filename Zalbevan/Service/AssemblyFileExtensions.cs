namespace Zalbevan
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;

    public static class AssemblyFileExtensions
    {
        /// <summary>
        /// The names of the files embedded in the assembly that match the pattern (a regular
        /// expression, case ignored); null without an assembly.
        /// </summary>
        public static String[] FindFiles(this Assembly assembly, String pattern)
        {
            if (assembly == null || String.IsNullOrEmpty(pattern))
            {
                return null;
            }

            return assembly.GetManifestResourceNames().Where(n => Regex.IsMatch(n, pattern, RegexOptions.IgnoreCase)).ToArray();
        }
    }
}
