"""Stand-in for the relay center, not the real service: it holds in memory the one-time codes
that the client issued (接入新服务端) and serves bind and online on 127.0.0.1.
Usage: python3 stubs/relay.py PORT ID:CODE …"""
import json
import secrets
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

codes = {}
tokens = {}


class Relay(BaseHTTPRequestHandler):
    def do_POST(self):
        _, _, node, action = self.path.split("/")
        node = urllib.parse.unquote(node)
        body = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        if action == "bind" and node in codes and codes[node] == body["code"]:
            del codes[node]
            tokens[node] = secrets.token_hex(16)
            print("已绑定：%s（管理员 %s）" % (node, body["admin_username"]), flush=True)
            self.answer(200, {"token": tokens[node]})
        elif action == "online" and node in tokens and tokens[node] == body["token"]:
            print("服务端已上线：" + node, flush=True)
            self.answer(200, {"online": True})
        else:
            self.answer(403, {"error": "绑定码无效或已使用" if action == "bind" else "接入身份无效"})

    def answer(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    codes.update(pair.split(":", 1) for pair in sys.argv[2:])
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Relay).serve_forever()
