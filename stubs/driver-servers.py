#!/usr/bin/env python3
"""Stand-in for the chromedriver download servers, which this machine cannot reach:
googlechromelabs.github.io, storage.googleapis.com and chromedriver.storage.googleapis.com.

It listens on 127.0.0.1:PORT as an HTTPS proxy (https_proxy=http://127.0.0.1:PORT): it answers
CONNECT, takes the TLS itself with a certificate for the asked host signed by its own CA (made once
in STATE_DIR, where `cert-sync --user` trusts it for Mono), and answers the requests from
driver-versions.txt beside this file:
  LATEST_RELEASE_<prefix>  the newest version whose leading fields are the asked ones, else 404;
  an archive URL           a zip built on request holding chromedriver.exe where the real one
                           holds it, sent with a Content-Length; 404 for a version it lacks; no
                           answer at all, until the client gives up, for a version marked unanswered.
Usage: driver-servers.py PORT STATE_DIR
"""
import http.server
import io
import os
import re
import socketserver
import ssl
import subprocess
import sys
import threading
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
PORT, STATE = int(sys.argv[1]), sys.argv[2]
CA_KEY, CA_CRT = os.path.join(STATE, "ca.key"), os.path.join(STATE, "ca.crt")
contexts, contexts_lock = {}, threading.Lock()


def openssl_req(*args):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", *args],
                   check=True, capture_output=True)


def tls_context(host):
    """A server context with a certificate for host under the CA, made once and kept."""
    with contexts_lock:
        if host not in contexts:
            key, crt = (os.path.join(STATE, host + ext) for ext in (".key", ".crt"))
            if not os.path.exists(crt):
                openssl_req("-keyout", key, "-out", crt, "-subj", "/CN=" + host,
                            "-addext", "subjectAltName=DNS:" + host, "-CA", CA_CRT, "-CAkey", CA_KEY)
            context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            context.load_cert_chain(crt, key)
            contexts[host] = context
        return contexts[host]


def numbers(version):
    return tuple(map(int, version.split(".")))


def versions(server):
    """The versions the data file lists for server, as tuples of numbers, each with its marks."""
    with open(os.path.join(HERE, "driver-versions.txt")) as data:
        rows = [line.split() for line in data if line.strip() and not line.startswith("#")]
    return {numbers(row[1]): row[2:] for row in rows if row[0] == server}


def latest(server, prefix):
    asked = numbers(prefix)
    matches = [v for v in versions(server) if v[:len(asked)] == asked]
    return (".".join(map(str, max(matches))) + "\n").encode() if matches else None


UNANSWERED = object()


def archive(server, version, folder):
    """A zip holding chromedriver.exe in folder, for a version server lists."""
    marks = versions(server).get(numbers(version))
    if marks is None:
        return None
    if "unanswered" in marks:
        return UNANSWERED
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as zip_file:
        zip_file.writestr(folder + "chromedriver.exe", ("chromedriver %s\n" % version).encode() * 4096)
    return buffer.getvalue()


ROUTES = [  # (host, path pattern, answer from the match)
    ("googlechromelabs.github.io", r"/chrome-for-testing/LATEST_RELEASE_([\d.]+)",
     lambda m: latest("chrome-for-testing", m[1])),
    ("storage.googleapis.com", r"/chrome-for-testing-public/([\d.]+)/(win32|win64)/chromedriver-\2\.zip",
     lambda m: archive("chrome-for-testing", m[1], "chromedriver-%s/" % m[2])),
    ("chromedriver.storage.googleapis.com", r"/LATEST_RELEASE_([\d.]+)", lambda m: latest("legacy", m[1])),
    ("chromedriver.storage.googleapis.com", r"/([\d.]+)/chromedriver_win32\.zip",
     lambda m: archive("legacy", m[1], "")),
]


class Server(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    host = None  # the host of the CONNECT this TLS connection came in by

    def do_CONNECT(self):
        host = self.path.split(":")[0]
        self.send_response(200, "Connection established")
        self.end_headers()
        try:
            tls = tls_context(host).wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as error:
            self.log_error("TLS with %s failed: %s", host, error)
        else:  # a handler that knows the host serves the requests inside the tunnel, as it is made
            type("Tunnel", (Server,), {"host": host})(tls, self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        body = None
        for host, pattern, answer in ROUTES:
            match = re.fullmatch(pattern, self.path)
            if self.host == host and match:
                body = answer(match)
                break
        if body is None:
            self.send_error(404)
            return
        if body is UNANSWERED:  # holds the request until the client closes the connection
            self.rfile.read()
            self.close_connection = True
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    os.makedirs(STATE, exist_ok=True)
    if not os.path.exists(CA_CRT):
        # A name of its own, as Mono's trust store finds a CA by its name.
        openssl_req("-keyout", CA_KEY, "-out", CA_CRT,
                    "-subj", "/CN=Chromedriver stand-in servers CA " + os.urandom(4).hex(),
                    "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign")
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Server).serve_forever()
