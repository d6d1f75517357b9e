// Stand-in for the publisher signature of library packages (a signature file made with the publisher's
// private key and checked against the publisher's certificate). Neither can be had here, so no folder
// verifies as signed: every package goes the unsigned way of the plugin manager (refused when plugin
// protection is on, unless the developer mode or an approval lets it in).
namespace EvteFen
{
    using System;
    using System.IO;

    using Zalbevan;

    public static class LibraryPackageSignature
    {
        public static Boolean VerifyDirectory(String directoryPath)
        {
            Tracer.Trace($"LibraryPackageSignature: no publisher certificate to check '{Path.GetFileName(directoryPath)}' against; treated as unsigned");
            return false;
        }
    }
}
