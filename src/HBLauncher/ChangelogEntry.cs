/*
 * Holds a date, a version string and a list of change lines.
 */
using System.Collections.Generic;

namespace HBLauncher {
    class ChangelogEntry {
        public string date { get; set; }
        public string version { get; set; }
        public List<string> changes { get; set; }
    }
}
