#!/usr/bin/env python3
"""Local stand-in for the vendor's CDN and its launch-service web API.

Usage: python3 stubs/cdn.py <folder> [--port N] [--rate BYTES_PER_SECOND] [-- command args...]

Runs an HTTP proxy on 127.0.0.1 (a free port unless --port is given).
  GET http://<host>/<path>  serves the file <folder>/<host>/<path> (404 if missing),
                            at about --rate bytes per second if given.
  PATCH <any url>           answers 204 and prints "PATCH <url>" on standard output.
  CONNECT <host>:<port>     is answered, then TLS is terminated here with a
                            certificate for <host> signed by a throwaway CA.
With "-- command args...", runs the command with http_proxy/https_proxy (and
HTTP_PROXY/HTTPS_PROXY) pointing here, no_proxy removed and SSL_CERT_FILE set to
the CA certificate, then exits with the command's exit code (128+N if killed by
signal N). Otherwise prints the proxy address and serves until Ctrl+C.
"""
import argparse, os, random, ssl, subprocess, sys, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

def openssl(*args):
    subprocess.run(["openssl", *args], check=True, capture_output=True)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel_host = None  # set once a CONNECT tunnel is open on this connection
    # log_message() of BaseHTTPRequestHandler already writes to standard error.

    def url(self):
        if self.tunnel_host:
            return "https://" + self.tunnel_host + self.path
        if urlsplit(self.path).scheme:
            return self.path
        return "http://" + self.headers.get("Host", "") + self.path

    def reply(self, code, body=b""):
        self.send_response(code)
        if code != 204:
            self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.url())
        file = os.path.join(self.server.folder, url.hostname or "", unquote(url.path).lstrip("/"))
        if not os.path.isfile(file):
            return self.reply(404, b"not found\n")
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(os.path.getsize(file)))
        self.end_headers()
        with open(file, "rb") as f:
            while chunk := f.read(16 * 1024):
                self.wfile.write(chunk)
                if self.server.rate:
                    self.wfile.flush()
                    time.sleep(len(chunk) / self.server.rate)

    def do_PATCH(self):
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        print("PATCH " + self.url(), flush=True)
        self.reply(204)

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        self.send_response(200, "Connection established")
        self.end_headers()
        try:
            tls = self.server.tls_context(host).wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            self.log_message("TLS handshake for %s failed: %s", host, e)
            self.close_connection = True
            return
        # Carry on in handle()'s loop with the requests inside the tunnel.
        self.connection, self.rfile, self.wfile = tls, tls.makefile("rb"), tls.makefile("wb")
        self.tunnel_host, self.close_connection = host, False

    def finish(self):
        super().finish()
        if self.tunnel_host:
            self.connection.close()


class Server(ThreadingHTTPServer):
    def __init__(self, port, folder, rate, certdir):
        super().__init__(("127.0.0.1", port), Handler)
        self.folder, self.rate, self.certdir = folder, rate, certdir
        self.contexts, self.lock = {}, threading.Lock()
        self.ca = os.path.join(certdir, "ca.pem")
        openssl("req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1", "-nodes",
                "-keyout", os.path.join(certdir, "ca.key"), "-out", self.ca, "-days", "30",
                "-subj", "/CN=cdn.py stub CA", "-addext", "basicConstraints=critical,CA:TRUE",
                "-addext", "keyUsage=critical,keyCertSign,cRLSign")

    def tls_context(self, host):
        with self.lock:
            if host not in self.contexts:
                base = os.path.join(self.certdir, "leaf-" + host)
                with open(base + ".ext", "w") as f:
                    f.write(f"subjectAltName=DNS:{host}\nextendedKeyUsage=serverAuth\n")
                openssl("req", "-new", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1",
                        "-nodes", "-keyout", base + ".key", "-out", base + ".csr", "-subj", "/CN=" + host)
                openssl("x509", "-req", "-in", base + ".csr", "-CA", self.ca, "-CAkey",
                        os.path.join(self.certdir, "ca.key"), "-set_serial", str(random.getrandbits(63)),
                        "-days", "30", "-extfile", base + ".ext", "-out", base + ".pem")
                self.contexts[host] = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
                self.contexts[host].load_cert_chain(base + ".pem", base + ".key")
            return self.contexts[host]


def main():
    argv, command = sys.argv[1:], []
    if "--" in argv:
        argv, command = argv[:argv.index("--")], argv[argv.index("--") + 1:]
    parser = argparse.ArgumentParser(
        usage="%(prog)s <folder> [--port N] [--rate BYTES_PER_SECOND] [-- command args...]")
    parser.add_argument("folder")
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--rate", type=int, default=0, help="bytes per second for file bodies")
    args = parser.parse_args(argv)
    with tempfile.TemporaryDirectory(prefix="cdn-") as certdir:
        server = Server(args.port, args.folder, args.rate, certdir)
        proxy = "http://127.0.0.1:%d" % server.server_address[1]
        if not command:
            print(f"cdn: proxy on {proxy}, CA certificate {server.ca}", flush=True)
            try:
                server.serve_forever()
            except KeyboardInterrupt:
                return 0
        threading.Thread(target=server.serve_forever, daemon=True).start()
        env = {k: v for k, v in os.environ.items() if k.lower() != "no_proxy"}
        env.update(http_proxy=proxy, https_proxy=proxy, HTTP_PROXY=proxy, HTTPS_PROXY=proxy,
                   SSL_CERT_FILE=server.ca)
        try:
            code = subprocess.run(command, env=env).returncode
        finally:
            server.shutdown()
            server.server_close()
        return 128 - code if code < 0 else code


if __name__ == "__main__":
    sys.exit(main())
