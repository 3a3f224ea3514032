/*
 * Plain data holder for a release's version, URL, SHA-256 text and size, as public fields.
 */
namespace WebfaringSetup
{
    class Release
    {
        public string Version;
        public string Url;
        public string Sha256;
        public long Size;
    }
}
