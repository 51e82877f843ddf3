#!/usr/bin/env python3
"""Stand-in for the platform tools' download host, reached as the HTTPS proxy that HTTPS_PROXY names.

The host is not rebuilt. At start this packs stubs/adb as platform-tools/adb, with its run bit, into
the archive that the launcher asks for on Linux, and makes with openssl a certificate for the host's
name (cert.pem in --out). A CONNECT to that host is answered over TLS with that certificate; a GET of
the archive's path returns it, any other path 404. A CONNECT to any other host is refused.
"""
import argparse
import http.server
import io
import os
import ssl
import subprocess
import tempfile
import zipfile

HOST = "dl.google.com"
ARCHIVE = "/android/repository/platform-tools-latest-linux.zip"


def pack(adb):
    entry = zipfile.ZipInfo("platform-tools/adb")
    entry.external_attr = 0o100755 << 16
    packed = io.BytesIO()
    with zipfile.ZipFile(packed, "w", zipfile.ZIP_DEFLATED) as archive, open(adb, "rb") as f:
        archive.writestr(entry, f.read())
    return packed.getvalue()


def certify(out):
    cert, key = os.path.join(out, "cert.pem"), os.path.join(out, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-keyout", key, "-out", cert, "-subj", "/CN=" + HOST,
                    "-addext", "subjectAltName=DNS:" + HOST], check=True, capture_output=True)
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(cert, key)
    return tls


class Handler(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        if self.path != HOST + ":443":
            self.send_error(403, "Only " + HOST + " is served here")
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        # The requests that follow come through the tunnel, on the same connection.
        self.close_connection = False

    def do_GET(self):
        if not isinstance(self.connection, ssl.SSLSocket) or self.path != ARCHIVE:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/zip")
        self.send_header("Content-Length", str(len(self.server.archive)))
        self.end_headers()
        self.wfile.write(self.server.archive)


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8432)
    parser.add_argument("--adb", default=os.path.join(here, "..", "adb"))
    parser.add_argument("--out", default=tempfile.mkdtemp(prefix="download-host-"))
    args = parser.parse_args()
    os.makedirs(args.out, exist_ok=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.archive = pack(args.adb)
    server.tls = certify(args.out)
    print(f"Serving https://{HOST}{ARCHIVE} through the proxy http://127.0.0.1:{args.port}, "
          f"certificate {args.out}/cert.pem", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
