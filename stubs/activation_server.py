#!/usr/bin/env python3
# Stand-in for the activation server, which cannot be had. It knows no keys and holds no activations, so it
# always refuses: `unknown_key` for activation, `not_activated` for deactivation and for the renewal link.
# It reads the JSON the program posts (ActivationApi: device, key, and language for renewal) and answers
# {"ok", "error", "token", "url"}. Usage: activation_server.py PORT (listens on 127.0.0.1).
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# The fields each call must carry.
CALLS = {
    "/activate": ("device", "key"),
    "/deactivate": ("device", "key"),
    "/renew": ("device", "key", "language"),
}


def answer(path):
    # No key is known, so no device is ever activated.
    return "unknown_key" if path == "/activate" else "not_activated"


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        fields = CALLS.get(self.path)
        if fields is None:
            return self.reply(404, "no_such_call")
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        except ValueError:
            return self.reply(400, "bad_request")
        if not isinstance(request, dict) or any(not isinstance(request.get(f), str) for f in fields):
            return self.reply(400, "bad_request")
        error = answer(self.path)
        self.reply(403 if error else 200, error)

    def reply(self, status, error):
        body = json.dumps({"ok": error is None, "error": error, "token": None, "url": None}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
