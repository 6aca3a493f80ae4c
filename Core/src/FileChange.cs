/*
 * Holds three settable strings and does no validation of its own.
 */
namespace BrabeRex.Lite
{
    public sealed class FileChange
    {
        public string Path { get; set; }
        public string Replacement { get; set; }
        public string Sha256 { get; set; }
    }
}
