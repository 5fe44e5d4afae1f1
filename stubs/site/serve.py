#!/usr/bin/env python3
"""Stand-in for the game site / update server and, optionally, the game's login server.

Serves a folder over HTTP on 127.0.0.1 (GET/HEAD; the query string is ignored, as the launcher
adds cache-busting values). Files answer with ETag and Last-Modified; If-None-Match gives 304;
a single "Range: bytes=..." gives 206 (or 416 when out of bounds).
With --tcp-port it also accepts TCP connections there and closes them: the stand-in for the game's
login server (port 6900), which the launcher only checks for reachability.

  python3 serve.py --root DIR --port 8080 [--tcp-port 6900] [--rate KBPS]

--rate slows file bodies to that many KiB/s (to watch progress, pause and resume downloads).
"""
import argparse
import email.utils
import mimetypes
import os
import socket
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOT = "."
RATE = 0  # KiB/s, 0 = no limit


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_HEAD(self):
        self.serve(False)

    def do_GET(self):
        self.serve(True)

    def serve(self, body):
        rel = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).lstrip("/")
        path = os.path.normpath(os.path.join(ROOT, rel))
        if os.path.isdir(path):
            path = os.path.join(path, "index.html")
        if not (path == ROOT or path.startswith(ROOT + os.sep)) or not os.path.isfile(path):
            return self.plain(404, "not found\n")
        st = os.stat(path)
        size = st.st_size
        etag = '"%x-%x"' % (size, st.st_mtime_ns)
        head = {
            "ETag": etag,
            "Last-Modified": email.utils.formatdate(st.st_mtime, usegmt=True),
            "Accept-Ranges": "bytes",
            "Content-Type": mimetypes.guess_type(path)[0] or "application/octet-stream",
        }
        inm = self.headers.get("If-None-Match")
        if inm and (inm.strip() == "*" or etag in [t.strip() for t in inm.split(",")]):
            self.send_response(304)
            for k in ("ETag", "Last-Modified"):
                self.send_header(k, head[k])
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        start, end, code = 0, size - 1, 200
        rng = self.headers.get("Range")
        if rng and rng.startswith("bytes=") and "," not in rng:
            a, _, b = rng[6:].strip().partition("-")
            try:
                if a == "":
                    start = max(0, size - int(b))
                else:
                    start = int(a)
                    if b != "":
                        end = min(int(b), size - 1)
            except ValueError:
                start = 0
            if start >= size or start > end:
                self.send_response(416)
                self.send_header("Content-Range", "bytes */%d" % size)
                self.send_header("Content-Length", "0")
                self.end_headers()
                return
            code = 206
            head["Content-Range"] = "bytes %d-%d/%d" % (start, end, size)
        length = end - start + 1 if size else 0
        self.send_response(code)
        for k, v in head.items():
            self.send_header(k, v)
        self.send_header("Content-Length", str(length))
        self.end_headers()
        if not body:
            return
        with open(path, "rb") as f:
            f.seek(start)
            left = length
            chunk = 64 * 1024
            while left > 0:
                data = f.read(min(chunk, left))
                if not data:
                    break
                try:
                    self.wfile.write(data)
                except (BrokenPipeError, ConnectionResetError):
                    return
                left -= len(data)
                if RATE:
                    time.sleep(len(data) / (RATE * 1024.0))

    def plain(self, code, text):
        data = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)


def login_listener(srv):
    """Accepts connections and closes them: enough for a reachability check."""
    while True:
        conn, _ = srv.accept()
        conn.close()


def main():
    global ROOT, RATE
    ap = argparse.ArgumentParser(description="game site stand-in (static files on 127.0.0.1)")
    ap.add_argument("--root", required=True, help="folder to serve")
    ap.add_argument("--port", type=int, default=8080)
    ap.add_argument("--tcp-port", type=int, default=0, help="also listen here as the login server stand-in")
    ap.add_argument("--rate", type=int, default=0, help="limit file bodies to KiB/s")
    a = ap.parse_args()
    ROOT = os.path.abspath(a.root)
    RATE = a.rate
    if a.tcp_port:
        srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        srv.bind(("127.0.0.1", a.tcp_port))
        srv.listen(16)
        threading.Thread(target=login_listener, args=(srv,), daemon=True).start()
        print("login server stand-in: 127.0.0.1:%d" % a.tcp_port, flush=True)
    httpd = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print("serving %s on http://127.0.0.1:%d/" % (ROOT, a.port), flush=True)
    try:
        httpd.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
