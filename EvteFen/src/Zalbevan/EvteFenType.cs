namespace Zalbevan
{
    using System;
    using System.IO;

    /// <summary>
    /// Which kind of product this installation of the service belongs to: the installer writes its
    /// name into the file EvteFenType beside the service's binaries; without it the kind is unknown.
    /// </summary>
    public static class EvteFenType
    {
        public const String FileName = "EvteFenType";

        public static ZalbevanSoftwareType ReadType()
        {
            try
            {
                var filePath = Path.Combine(Helpers.GetZalbevanBinaryDirectory(), FileName);
                if (File.Exists(filePath) && Enum.TryParse<ZalbevanSoftwareType>(File.ReadAllText(filePath).Trim(), true, out var softwareType))
                {
                    return softwareType;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "EvteFenType.ReadType(): cannot read the software type");
            }

            return ZalbevanSoftwareType.Unknown;
        }
    }
}
