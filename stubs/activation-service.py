#!/usr/bin/env python3
# Stand-in for the licence's online activation service, used only on the project's Linux
# machines. It refuses every request: any method, any path, any body gets HTTP 403.
# Usage: activation-service.py [PORT]   (listens on 127.0.0.1, default port 48734)
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

BODY = b'{"status":"rejected","message":"This stand-in activation service refuses every activation."}'


class RefusingHandler(BaseHTTPRequestHandler):
    def __getattr__(self, name):
        # http.server looks up do_<METHOD>; every method is answered by refuse.
        if name.startswith("do_"):
            return self.refuse
        raise AttributeError(name)

    def refuse(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(BODY)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(BODY)


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 48734
    server = ThreadingHTTPServer(("127.0.0.1", port), RefusingHandler)
    print("Stand-in activation service (refuses everything) listening on http://127.0.0.1:%d/" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
