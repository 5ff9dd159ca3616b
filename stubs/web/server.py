#!/usr/bin/env python3
"""Stand-in for the product's web site, on 127.0.0.1, serving one folder.

GET  /_api/updates/zaltavan-connect   the update feed: FOLDER/update.json
GET  /download/<file>                  an installer file from FOLDER, with a Content-Length
POST /_api/feedback                    a multipart feedback post: its fields go to
                                       FOLDER/feedback-<n>/fields.json, each attached file beside it
Anything else answers 404. Each request line is appended to FOLDER/requests.log.

Usage: server.py FOLDER [PORT]   (PORT 0 or none: a free one; the first line printed names it)
"""
import email.parser
import email.policy
import json
import os
import sys
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, unquote

FEED_PATH = "/_api/updates/zaltavan-connect"
FEEDBACK_PATH = "/_api/feedback"


class Handler(BaseHTTPRequestHandler):
    folder = "."

    def log_message(self, fmt, *args):
        with open(os.path.join(self.folder, "requests.log"), "a") as log:
            log.write(f"{self.command} {self.path}\n")

    def answer(self, status, body=b"", content_type="application/octet-stream"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def serve_file(self, path, content_type):
        if not os.path.isfile(path):
            return self.answer(404)
        with open(path, "rb") as f:
            self.answer(200, f.read(), content_type)

    def do_GET(self):
        path = urlsplit(self.path).path
        if path == FEED_PATH:
            return self.serve_file(os.path.join(self.folder, "update.json"), "application/json")
        if path.startswith("/download/"):
            name = os.path.basename(unquote(path[len("/download/"):]))
            return self.serve_file(os.path.join(self.folder, name), "application/octet-stream")
        self.answer(404)

    def do_POST(self):
        if urlsplit(self.path).path != FEEDBACK_PATH:
            return self.answer(404)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        head = f"Content-Type: {self.headers.get('Content-Type', '')}\r\n\r\n".encode()
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + body)
        if not message.is_multipart():
            return self.answer(400)
        n = 1
        while os.path.exists(os.path.join(self.folder, f"feedback-{n}")):
            n += 1
        target = os.path.join(self.folder, f"feedback-{n}")
        os.makedirs(target)
        fields = {}
        for part in message.iter_parts():
            name = part.get_param("name", header="content-disposition")
            filename = part.get_filename()
            data = part.get_payload(decode=True) or b""
            if filename:
                with open(os.path.join(target, os.path.basename(filename)), "wb") as f:
                    f.write(data)
                fields[name] = filename
            else:
                fields[name] = data.decode("utf-8")
        with open(os.path.join(target, "fields.json"), "w") as f:
            json.dump(fields, f)
        self.answer(200, b"OK", "text/plain")


def main():
    Handler.folder = os.path.abspath(sys.argv[1])
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 0
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
