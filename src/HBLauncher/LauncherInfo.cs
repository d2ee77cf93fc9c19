using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace HBLauncher {
    class LauncherInfo {
        public string version { get; set; }
        public string hash { get; set; }
        public string url { get; set; }
    }
}
