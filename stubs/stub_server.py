#!/usr/bin/env python3
"""Stand-ins for the outside servers StoreMonitor talks to, on loopback only.

- The vendor's API and licence server (every path under /api/): a licence and sign-in server, so this
  stand-in ALWAYS refuses (401 for sign-in/licence calls, 403 for the rest) with a JSON "message".
Point the program at it with STOREMONITOR_API_BASE_URL=http://127.0.0.1:PORT/ (see README.md).
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ARGS = None


def send_json(handler, status, payload):
    body = json.dumps(payload, ensure_ascii=False).encode("utf-8")
    handler.send_response(status)
    handler.send_header("Content-Type", "application/json; charset=utf-8")
    handler.send_header("Content-Length", str(len(body)))
    handler.end_headers()
    handler.wfile.write(body)


def refuse_licence_call(handler):
    """The licence server's stand-in: refuses every call, whatever it carries."""
    length = int(handler.headers.get("Content-Length") or 0)
    if length:
        handler.rfile.read(length)
    path = handler.path.lower()
    sign_in = any(word in path for word in ("login", "connect", "activate", "license", "licence", "heartbeat", "status"))
    status = 401 if sign_in else 403
    send_json(handler, status, {"status": "refused", "message": "라이선스 서버 대체물: 이 요청은 거부되었습니다."})


class Handler(BaseHTTPRequestHandler):
    def route(self):
        if self.path.startswith("/api/"):
            return refuse_licence_call(self)
        send_json(self, 404, {"message": "not found"})

    do_GET = do_POST = do_PUT = do_DELETE = do_PATCH = route

    def log_message(self, fmt, *args):
        print("[stub] " + fmt % args, flush=True)


def main():
    global ARGS
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=18080)
    ARGS = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    print(f"stub server on http://127.0.0.1:{ARGS.port}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
