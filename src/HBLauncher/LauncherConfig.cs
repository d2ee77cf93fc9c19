using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace HBLauncher {
    class LauncherConfig {
        public string renderer { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public bool windowed { get; set; }
    }
}
