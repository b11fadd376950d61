"""Stand-in for the launcher's update server.

python3 stubs/update_server.py FOLDER PORT serves, on 127.0.0.1:PORT,
launcher/v4/content.txt, made at each request from the files under FOLDER
(one CRLF-ended line a file: relative/path|md5|download path|size), and each
file at its download path files/relative/path.
"""
import hashlib
import http.server
import os
import sys
import urllib.parse

folder = os.path.abspath(sys.argv[1])
port = int(sys.argv[2])


def manifest():
    lines = []
    for root, _, names in os.walk(folder):
        for name in sorted(names):
            path = os.path.join(root, name)
            relative = os.path.relpath(path, folder).replace(os.sep, "/")
            with open(path, "rb") as f:
                md5 = hashlib.md5(f.read()).hexdigest()
            lines.append(f"{relative}|{md5}|files/{relative}|{os.path.getsize(path)}\r\n")
    return "".join(lines).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        body = None
        if path == "/launcher/v4/content.txt":
            body = manifest()
        elif path.startswith("/files/"):
            file = os.path.abspath(os.path.join(folder, path[len("/files/"):]))
            if file.startswith(folder + os.sep) and os.path.isfile(file):
                with open(file, "rb") as f:
                    body = f.read()
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
