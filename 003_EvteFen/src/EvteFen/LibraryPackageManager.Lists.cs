namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class LibraryPackageManager
    {
        /// <summary>The installed library packages of every type, each once.</summary>
        public IEnumerable<LibraryPackageInfo> GetLibraryPackageList()
            => Enum.GetValues<LibraryPackageType>()
                   .Where(type => type != LibraryPackageType.Unknown)
                   .SelectMany(this.GetLibraryPackageList)
                   .GroupBy(info => (info.Type, info.Name.ToLowerInvariant()))
                   .Select(group => group.First())
                   .ToList();
    }
}
