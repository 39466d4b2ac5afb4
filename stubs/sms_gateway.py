#!/usr/bin/env python3
"""Stand-in for an SMS gateway: no real gateway can be reached from these machines.

It listens on 127.0.0.1 on the port given as its only argument and "delivers" each accepted
message by printing one line to standard output: an id that counts up, the number(s) and the text.
GET  ?to=<number>&message=<text>             answers "MessageSent <id>" or "ERROR: <reason>".
POST {"apikey", "senderid", "sms-list": [{"message", "mobiles"}]} (JSON)
                                             answers {"status": "success", ...} or
                                             {"status": "error", "message": "<reason>"}.
"""
import itertools
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

NUMBER = re.compile(r"\+?\d{10,15}")
IDS = itertools.count(1)


def deliver(mobiles, message):
    """Returns (id, None) for a delivered message, or (None, reason) for a refused one."""
    numbers = [n.strip() for n in mobiles.split(",")]
    if not all(NUMBER.fullmatch(n) for n in numbers):
        return None, "invalid mobile number"
    if not message:
        return None, "empty message"
    delivery = next(IDS)
    print(delivery, ",".join(numbers), message, flush=True)
    return delivery, None


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = parse_qs(urlsplit(self.path).query)
        delivery, reason = deliver(query.get("to", [""])[0], query.get("message", [""])[0])
        self.answer("text/plain", "MessageSent %d" % delivery if reason is None else "ERROR: " + reason)

    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            sms = body["sms-list"][0]
            if not body.get("apikey"):
                delivery, reason = None, "missing apikey"
            else:
                delivery, reason = deliver(sms.get("mobiles", ""), sms.get("message", ""))
        except (ValueError, KeyError, IndexError, TypeError, AttributeError):
            delivery, reason = None, "malformed JSON request"
        reply = {"status": "success", "id": delivery} if reason is None else {"status": "error", "message": reason}
        self.answer("application/json", json.dumps(reply))

    def answer(self, content_type, text):
        data = text.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", content_type + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
