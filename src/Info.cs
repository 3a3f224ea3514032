/*
 * Holds constants shared across setup: two web addresses, a payload marker string and a version
 * string.
 */
namespace WebfaringSetup
{
    internal static class Info
    {
        public const string ManifestUrl = "https://vendor.example/webfaring/latest.json";
        public const string DownloadPage = "https://vendor.example/webfaring/";
        public const string PayloadMark = "WFPAYLD1";
        public const string Version = "0.4.6";
    }
}
