using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace HBLauncher {
    class ChangelogEntry {
        public string date { get; set; }
        public string version { get; set; }
        public List<string> changes { get; set; }
    }
}
