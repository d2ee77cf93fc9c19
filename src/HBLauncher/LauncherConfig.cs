/*
 * Carries a renderer name, a width and height, and a windowed flag.
 */
namespace HBLauncher {
    class LauncherConfig {
        public string renderer { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public bool windowed { get; set; }
    }
}
