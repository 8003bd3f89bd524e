#!/usr/bin/env python3
"""Stands in for an InfluxDB 2 server: its write endpoint alone, over HTTPS on 127.0.0.1.

    python3 stubs/influxdb.py PORT TOKEN DATADIR

At start it makes a self-signed certificate for localhost, DATADIR/cert.pem with DATADIR/key.pem,
for clients to trust. Each accepted POST /api/v2/write?org=ORG&bucket=BUCKET appends its line
protocol to DATADIR/BUCKET.lp. It runs until it is ended."""
import http.server
import os
import ssl
import subprocess
import sys
import urllib.parse

port, token, datadir = int(sys.argv[1]), sys.argv[2], sys.argv[3]


class WriteHandler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        url = urllib.parse.urlparse(self.path)
        query = urllib.parse.parse_qs(url.query)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        if url.path != "/api/v2/write":
            return self.answer(404, "not found")
        if self.headers.get("Authorization") != "Token " + token:
            return self.answer(401, "unauthorized access")
        if "org" not in query or "bucket" not in query:
            return self.answer(400, "org and bucket are required")
        with open(os.path.join(datadir, query["bucket"][0] + ".lp"), "a") as lines:
            lines.write(body.rstrip("\n") + "\n")
        print(f"write to {query['org'][0]}/{query['bucket'][0]}:\n{body}", flush=True)
        self.answer(204)

    def answer(self, status, message=None):
        body = ('{"code":"%d","message":"%s"}' % (status, message)).encode() if message else b""
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    os.makedirs(datadir, exist_ok=True)
    cert, key = os.path.join(datadir, "cert.pem"), os.path.join(datadir, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), WriteHandler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"serving https://localhost:{port}, certificate {cert}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
