namespace Zalbevan
{
    using System;

    /// <summary>How an installed version stands against a released one.</summary>
    public enum VersionComparison
    {
        /// <summary>The release is newer than the installed version: an update.</summary>
        OlderVersionNewRelease = 0,

        SameVersion,

        /// <summary>The installed version is newer than the release.</summary>
        NewerVersionOldRelease,

        /// <summary>One of the two is not a version number.</summary>
        InvalidVersion,
    }

    public static class SoftwareVersionComparer
    {
        /// <summary>
        /// Compares a released version with the installed one, as version numbers ("6.10.0" is newer than
        /// "6.9.2"); a leading "v" and anything after a "-" or a space (a prerelease or build label) are ignored.
        /// </summary>
        public static VersionComparison CompareVersions(String releaseVersion, String installedVersion)
        {
            if (!TryParse(releaseVersion, out var release) || !TryParse(installedVersion, out var installed))
            {
                return VersionComparison.InvalidVersion;
            }

            var comparison = release.CompareTo(installed);
            return comparison > 0 ? VersionComparison.OlderVersionNewRelease : comparison == 0 ? VersionComparison.SameVersion : VersionComparison.NewerVersionOldRelease;
        }

        private static Boolean TryParse(String text, out Version version)
        {
            version = null;
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim().TrimStart('v', 'V').Split('-', ' ')[0];
            if (!Version.TryParse(text, out var parsed))
            {
                return false;
            }

            // Missing parts count as 0, so "6.2" equals "6.2.0.0".
            version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
            return true;
        }
    }
}
