namespace EvteFen
{
    using System;

    /// <summary>
    /// Names of applications whose profiles the service converts.
    /// </summary>
    public static class ApplicationName
    {
        public const String AVANTGARDE = "Avantgarde";
    }
}
