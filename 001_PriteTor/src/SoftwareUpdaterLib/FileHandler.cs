/*
 * Describes one file by name, byte size and MD5 hash.
 */
namespace SoftwareUpdaterLib
{
    public class FileHandler
    {
        public string FileName { get; set; }
        public long FileActualSize { get; set; }
        public byte[] Hash { get; set; }
    }
}
