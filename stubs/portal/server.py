#!/usr/bin/env python3
"""Stand-in for the game portal: server.py PORT [ROOT], on 127.0.0.1 (ROOT defaults to www beside this file).
patch/manifest.json lists every file under ROOT/patch with its size and MD5 as they are at the request;
everything else under ROOT is served as static files."""
import functools, hashlib, http.server, json, os, sys


class Portal(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/patch/manifest.json":
            return super().do_GET()
        top = os.path.join(self.directory, "patch")
        files = []
        for d, _, names in os.walk(top):
            for n in sorted(names):
                with open(os.path.join(d, n), "rb") as f:
                    data = f.read()
                path = os.path.relpath(os.path.join(d, n), top).replace(os.sep, "/")
                files.append({"path": path, "size": len(data), "md5": hashlib.md5(data).hexdigest()})
        body = json.dumps({"files": files}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


root = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), functools.partial(Portal, directory=root)).serve_forever()
