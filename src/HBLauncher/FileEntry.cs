using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace HBLauncher {
    class FileEntry {
        public string path { get; set; }
        public string hash { get; set; }
        public long size { get; set; }
    }
}
