/*
 * Groups a version string with a hash string and a url string.
 */
namespace HBLauncher {
    class LauncherInfo {
        public string version { get; set; }
        public string hash { get; set; }
        public string url { get; set; }
    }
}
