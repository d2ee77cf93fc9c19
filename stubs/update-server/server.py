#!/usr/bin/env python3
"""Stand-in for the launcher's update server (BaseUrl), which cannot be had
on these machines. Serves a folder, the "site", the way MainForm reads it:
  changelog.json  and  files/<path>   as stored;
  manifest.json   {version, files: [{path, hash, size}]}, computed from files/;
  launcher.json   {version, hash, url}, computed from the site's
                  "HB Zendevel - Launcher.exe"; 404 when the site holds none.
Usage: python3 server.py PORT SITE_DIR   (binds 127.0.0.1)"""
import functools, hashlib, http.server, json, os, sys, urllib.parse

LAUNCHER_EXE = "HB Zendevel - Launcher.exe"


def md5(path):
    with open(path, "rb") as f:
        return hashlib.md5(f.read()).hexdigest()


class Handler(http.server.SimpleHTTPRequestHandler):
    def site_version(self):
        # La versión del sitio es la de la entrada más nueva del changelog.
        try:
            with open(os.path.join(self.directory, "changelog.json"), encoding="utf-8") as f:
                return json.load(f)[-1]["version"]
        except (OSError, ValueError, IndexError, KeyError):
            return ""

    def send_json(self, data):
        body = json.dumps(data).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        name = urllib.parse.unquote(self.path.split("?")[0])
        if name == "/manifest.json":
            root = os.path.join(self.directory, "files")
            files = []
            for folder, _, names in os.walk(root):
                for n in sorted(names):
                    full = os.path.join(folder, n)
                    files.append({"path": os.path.relpath(full, root), "hash": md5(full),
                                  "size": os.path.getsize(full)})
            return self.send_json({"version": self.site_version(), "files": files})
        if name == "/launcher.json":
            exe = os.path.join(self.directory, LAUNCHER_EXE)
            if not os.path.isfile(exe):
                return self.send_error(404)
            host, port = self.server.server_address[:2]
            return self.send_json({"version": self.site_version(), "hash": md5(exe),
                                   "url": f"http://{host}:{port}/" + urllib.parse.quote(LAUNCHER_EXE)})
        return super().do_GET()


if __name__ == "__main__":
    port, site = int(sys.argv[1]), os.path.abspath(sys.argv[2])
    handler = functools.partial(Handler, directory=site)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
