/*
 * Pairs a version string with the list of FileEntry records it covers.
 */
using System.Collections.Generic;

namespace HBLauncher {
    class Manifest {
        public string version { get; set; }
        public List<FileEntry> files { get; set; }
    }
}
