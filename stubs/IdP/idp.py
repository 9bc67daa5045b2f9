#!/usr/bin/env python3
"""Identity-provider stand-in for federated (SAML) login (stubs/IdP); not an identity provider.

It serves the login URL that the VPN server stand-in (stubs/VpnServer/saml-auth.sh) hands out,
  https://127.0.0.1:PORT/login?acs=<ACS port>&RelayState=<state>,
and, when driven, posts a SAMLResponse answering <state> (InResponseTo, status Success) with that
RelayState, form-encoded, to the assertion consumer service at http://127.0.0.1:<ACS port>/.

  idp.py serve [--port 8443] [--auto]          run it (--auto: post as soon as a login URL is opened)
  idp.py approve [--port 8443] [--assertion-bytes N]
                                               post for the last login URL opened (waits 10 s for one); N pads the response
                                               document to N bytes (an oversized assertion)
  idp.py open URL                              fetch URL as a browser would (bin/xdg-open runs this)
The TLS certificate is made on the first start in $XDG_RUNTIME_DIR/vellaren-idp (or /tmp/vellaren-idp).
"""
import argparse
import base64
import http.server
import os
import ssl
import subprocess
import sys
import threading
import time
import urllib.parse
import urllib.request

HOST = "127.0.0.1"
STATE_DIR = os.path.join(os.environ.get("XDG_RUNTIME_DIR") or "/tmp", "vellaren-idp")
UNVERIFIED = ssl._create_unverified_context()


def saml_response(state, size=0):
    doc = ('<Response InResponseTo="%s"><StatusCode Value="urn:oasis:names:tc:SAML:2.0:status:Success"/>'
           % state)
    doc += "<!--%s-->" % ("x" * max(0, size - len(doc) - 18)) if size else ""
    return base64.b64encode((doc + "</Response>").encode()).decode()


def post_assertion(login, size=0):
    acs, state = login
    body = urllib.parse.urlencode({"SAMLResponse": saml_response(state, size), "RelayState": state}).encode()
    request = urllib.request.Request("http://%s:%s/" % (HOST, acs), data=body,
                                     headers={"Content-Type": "application/x-www-form-urlencoded"})
    with urllib.request.urlopen(request, timeout=10) as answer:
        return "%s %s" % (answer.status, answer.read().decode())


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, text):
        data = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        acs, state = query.get("acs", [""])[0], query.get("RelayState", [""])[0]
        if url.path != "/login" or not acs.isdigit() or not state:
            return self.answer(404, "<p>Unknown login request</p>")
        self.server.last_login = (acs, state)
        if self.server.auto:
            threading.Thread(target=self.post_and_log, args=(self.server.last_login,)).start()
            return self.answer(200, "<p>Signed in; the response goes to the application.</p>")
        self.answer(200, "<p>Waiting for approval (idp.py approve).</p>")

    def do_POST(self):
        for _ in range(100):  # the login URL may still be on its way
            if self.server.last_login is not None:
                break
            time.sleep(0.1)
        if self.path != "/approve" or self.server.last_login is None:
            return self.answer(404, "no login to approve")
        length = int(self.headers.get("Content-Length") or 0)
        form = urllib.parse.parse_qs(self.rfile.read(length).decode())
        try:
            result = post_assertion(self.server.last_login, int(form.get("size", ["0"])[0]))
        except Exception as e:
            return self.answer(502, "posting to the assertion consumer service failed: %s" % e)
        self.answer(200, result)

    def post_and_log(self, login):
        try:
            print("posted for %s: %s" % (login[1], post_assertion(login)), flush=True)
        except Exception as e:
            print("posting to the assertion consumer service failed: %s" % e, flush=True)


def serve(port, auto):
    os.makedirs(STATE_DIR, mode=0o700, exist_ok=True)
    cert, key = os.path.join(STATE_DIR, "idp.crt"), os.path.join(STATE_DIR, "idp.key")
    if not os.path.exists(cert):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert,
                        "-days", "30", "-subj", "/CN=" + HOST], check=True, capture_output=True)
    server = http.server.ThreadingHTTPServer((HOST, port), Handler)
    server.auto, server.last_login = auto, None
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("identity-provider stand-in at https://%s:%d (%s)" % (HOST, port, "auto" if auto else "approve"), flush=True)
    server.serve_forever()


def main():
    parser = argparse.ArgumentParser(description="Identity-provider stand-in")
    commands = parser.add_subparsers(dest="command", required=True)
    for name in ("serve", "approve"):
        command = commands.add_parser(name)
        command.add_argument("--port", type=int, default=8443)
    commands.choices["serve"].add_argument("--auto", action="store_true")
    commands.choices["approve"].add_argument("--assertion-bytes", type=int, default=0)
    commands.add_parser("open").add_argument("url")
    args = parser.parse_args()
    if args.command == "serve":
        serve(args.port, args.auto)
    elif args.command == "approve":
        data = urllib.parse.urlencode({"size": args.assertion_bytes}).encode()
        try:
            with urllib.request.urlopen("https://%s:%d/approve" % (HOST, args.port), data=data,
                                        context=UNVERIFIED, timeout=15) as answer:
                print(answer.read().decode())
        except urllib.error.HTTPError as e:
            sys.exit("%s: %s" % (e.code, e.read().decode()))
    else:
        with urllib.request.urlopen(args.url, context=UNVERIFIED, timeout=15) as answer:
            print(answer.read().decode())


if __name__ == "__main__":
    main()
