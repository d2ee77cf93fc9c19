/*
 * Describes one file by its path, a hash string and a long size.
 */
namespace HBLauncher {
    class FileEntry {
        public string path { get; set; }
        public string hash { get; set; }
        public long size { get; set; }
    }
}
