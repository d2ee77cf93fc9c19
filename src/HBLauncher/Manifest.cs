using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace HBLauncher {
    class Manifest {
        public string version { get; set; }
        public List<FileEntry> files { get; set; }
    }
}
