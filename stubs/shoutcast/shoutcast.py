#!/usr/bin/env python3
"""A stand-in for a SHOUTcast DNAS server (v1, and v2 with its v1-compatible source port) for the tests.

Listens on PORT (listeners, admin.cgi, 7.html) and PORT+1 (sources). A source sends its password
line ("password", or "password:#SID" for a v2 stream id; plain means SID 1), gets "OK2" or
"invalid password", sends icy- headers and then audio, which is relayed to every listener of
/stream/SID/ (or "/;" for SID 1). admin.cgi?[sid=N&]pass=..&mode=updinfo&song=.. keeps the title
(source or admin password); 7.html and admin.cgi?sid=N&mode=viewxml&pass=ADMIN give the title and
the number of listeners connected. Python 3 standard library only.
"""
import argparse, html, queue, re, socketserver, threading
from urllib.parse import urlsplit, parse_qs

args = None
MAX_LISTENERS = 32
lock = threading.Lock()
streams = {}  # sid -> Stream


class Stream:
    def __init__(self):
        self.source = False
        self.title = ""
        self.headers = {}
        self.listeners = set()  # one queue per listener
        self.peak = 0


def stream(sid):
    with lock:
        return streams.setdefault(sid, Stream())


class Source(socketserver.StreamRequestHandler):
    def handle(self):
        line = self.rfile.readline().decode("utf-8", "replace").rstrip("\r\n")
        password, _, sid = line.partition(":#")
        sid = int(sid) if sid.isdigit() else 1
        if password != args.password:
            self.wfile.write(b"invalid password\r\n")
            return
        s = stream(sid)
        with lock:
            if s.source:
                self.wfile.write(b"Stream in use\r\n")
                return
            s.source = True
        try:
            self.wfile.write(b"OK2\r\nicy-caps:11\r\n\r\n")
            s.headers = {}
            while (h := self.rfile.readline().decode("utf-8", "replace").strip()):
                key, _, value = h.partition(":")
                s.headers[key.strip().lower()] = value.strip()
            while (data := self.rfile.read1(65536)):
                with lock:
                    for q in s.listeners:
                        if q.qsize() < 256:  # a listener too slow to keep up misses audio
                            q.put(data)
        finally:
            with lock:
                s.source = False
                for q in s.listeners:
                    q.put(None)  # the source is gone: listeners are let go


class Http(socketserver.StreamRequestHandler):
    def handle(self):
        request = self.rfile.readline().decode("latin-1").split()
        while self.rfile.readline().strip():
            pass
        if len(request) < 2:
            return
        url = urlsplit(request[1])
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        sid = int(q.get("sid", "1")) if q.get("sid", "1").isdigit() else 1
        s = stream(sid)
        m = re.fullmatch(r"/stream/(\d+)/?", url.path)
        if url.path == "/;" or m:
            return self.listen(stream(int(m.group(1))) if m else s, "HTTP/1.0" if m else "ICY")
        if url.path == "/7.html":
            body = "<html><meta http-equiv=\"Pragma\" content=\"no-cache\"></head><body>%d,%d,%d,%d,%d,%s,%s</body></html>" % (
                len(s.listeners), int(s.source), s.peak, MAX_LISTENERS, len(s.listeners),
                s.headers.get("icy-br", "0"), html.escape(s.title))
            return self.reply("200 OK", "text/html", body)
        if url.path == "/admin.cgi" and q.get("mode") == "updinfo":
            if q.get("pass") not in (args.password, args.admin_password):
                return self.reply("401 Unauthorized", "text/html", "invalid password")
            s.title = q.get("song", "")
            return self.reply("200 OK", "text/html", "updinfo ok")
        if url.path == "/admin.cgi" and q.get("mode") == "viewxml":
            if q.get("pass") != args.admin_password:
                return self.reply("401 Unauthorized", "text/html", "invalid password")
            e = lambda v: html.escape(str(v))
            body = ('<?xml version="1.0" encoding="UTF-8" standalone="yes" ?><SHOUTCASTSERVER>'
                    "<CURRENTLISTENERS>%d</CURRENTLISTENERS><PEAKLISTENERS>%d</PEAKLISTENERS>"
                    "<MAXLISTENERS>%d</MAXLISTENERS><SERVERGENRE>%s</SERVERGENRE><SERVERTITLE>%s</SERVERTITLE>"
                    "<SONGTITLE>%s</SONGTITLE><STREAMSTATUS>%d</STREAMSTATUS><BITRATE>%s</BITRATE>"
                    "<CONTENT>audio/mpeg</CONTENT></SHOUTCASTSERVER>") % (
                len(s.listeners), s.peak, MAX_LISTENERS, e(s.headers.get("icy-genre", "")),
                e(s.headers.get("icy-name", "")), e(s.title), int(s.source), e(s.headers.get("icy-br", "0")))
            return self.reply("200 OK", "text/xml", body)
        self.reply("404 Not Found", "text/html", "not found")

    def reply(self, status, ctype, body):
        data = body.encode("utf-8")
        self.wfile.write(("HTTP/1.0 %s\r\nContent-Type: %s\r\nContent-Length: %d\r\nConnection: close\r\n\r\n"
                          % (status, ctype, len(data))).encode() + data)

    def listen(self, s, proto):
        q = queue.Queue()
        with lock:
            live = s.source
            if live:
                s.listeners.add(q)
                s.peak = max(s.peak, len(s.listeners))
        if not live:
            return self.reply("404 Not Found", "text/html", "stream not live")
        try:
            self.wfile.write(("%s 200 OK\r\ncontent-type:audio/mpeg\r\nicy-name:%s\r\nicy-genre:%s\r\nicy-br:%s\r\n\r\n" % (
                proto, s.headers.get("icy-name", ""), s.headers.get("icy-genre", ""), s.headers.get("icy-br", "0"))).encode())
            while (data := q.get()) is not None:
                self.wfile.write(data)
        except OSError:
            pass
        finally:
            with lock:
                s.listeners.discard(q)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, default=8000, help="listener/admin port; sources connect on port+1")
    p.add_argument("--password", required=True, help="source password")
    p.add_argument("--admin-password", required=True)
    args = p.parse_args()
    http, source = Server((args.host, args.port), Http), Server((args.host, args.port + 1), Source)
    threading.Thread(target=source.serve_forever, daemon=True).start()
    http.serve_forever()
