#!/usr/bin/env python3
"""Stand-in for the server side of DordaTra's HTTP target and of the FTP target's helper URLs.

Not part of the program: a small working replacement that serves one folder for real, bound to
127.0.0.1. Start it as: python3 stubs/httpserver.py <root folder> <port>

Routes; paths arrive escaped in the query parameter "path", and an empty path is the root:
  GET  /dir?path=P                          "<mode> <mtime> <name>" lines: "./" first and then
                                            a line per child for a folder ("/" after a folder's
                                            name), the file's own line for a file
  GET  /get?path=P                          a file's bytes
  GET  /set?path=P&type=d&mode=M            makes a folder
  POST /set?path=P&type=f&mode=M&mtime=T    writes the body to a file, then sets its time
  GET  /delete?path=P                       removes a file, or a folder with all it holds
  GET  /mtime?path=P&mtime=T                sets a file's time (seconds since 1970)
  GET  /mode?path=P&mode=M                  sets a file's mode (octal); /set applies it too
"""
import os
import shutil
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


def listing_line(path, name):
    status = os.stat(path)
    return "%d %d %s\n" % (status.st_mode & 0o7777, int(status.st_mtime), name)


class Handler(BaseHTTPRequestHandler):
    root = "."

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def route(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        path = os.path.join(self.root, query.get("path", ""))
        action = getattr(self, "route_" + url.path.strip("/"), None)
        if action is None or (url.path != "/set" and not os.path.exists(path)):
            return self.answer(404, b"")
        try:
            self.answer(200, action(path, query) or b"")
        except (OSError, KeyError, ValueError) as e:
            self.answer(500, str(e).encode())

    def answer(self, status, body):
        self.send_response(status)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def route_dir(self, path, query):
        if not os.path.isdir(path):
            return listing_line(path, os.path.basename(path)).encode()
        lines = [listing_line(path, "./")]
        for name in sorted(os.listdir(path)):
            child = os.path.join(path, name)
            lines.append(listing_line(child, name + "/" if os.path.isdir(child) else name))
        return "".join(lines).encode()

    def route_get(self, path, query):
        with open(path, "rb") as f:
            return f.read()

    def route_set(self, path, query):
        if query["type"] == "d":
            os.makedirs(path, exist_ok=True)
        else:
            with open(path, "wb") as f:
                f.write(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            self.route_mtime(path, query)
        self.route_mode(path, query)

    def route_delete(self, path, query):
        if os.path.isdir(path):
            shutil.rmtree(path)
        else:
            os.remove(path)

    def route_mtime(self, path, query):
        mtime = float(query["mtime"])
        os.utime(path, (mtime, mtime))

    def route_mode(self, path, query):
        os.chmod(path, int(query["mode"], 8))


if __name__ == "__main__":
    Handler.root = sys.argv[1]
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
