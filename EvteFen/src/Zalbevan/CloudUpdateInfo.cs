/*
 * Holds details of an available update: version, download URL, release text, size and hash bytes.
 */
namespace Zalbevan
{
    public class CloudUpdateInfo
    {
        public String Version { get; set; }
        public String DownloadUrl { get; set; }
        public String ReleaseInfo { get; set; }
        public Int32 FileSize { get; set; }
        public Byte[] Hash { get; set; }
    }
}
