#!/usr/bin/env python3
"""Stand-in for the private network: one small HTTPS server that answers as the central
directory server (Atlas, host <CentralServerId>.<domain>) and as the other endpoints of the
network (host <identifier>.<domain>: other installs of this program, reached through Cloudflare,
brokers among them, and Cloudflare Access's certificates and sign-in). State is kept in memory;
GET /_state gives it all. Only the routes the program calls are answered.

Usage: server.py --port 5443 --cert cert.pem --key key.pem [--central atlas]
       [--shared-id ID --shared-secret SECRET] [--broker-password PASSWORD]
"""
import argparse
import base64
import hashlib
import json
import secrets
import ssl
import subprocess
import threading
import time
import uuid
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

ARGS = None
LOCK = threading.Lock()
STATE = {
    "profiles": {},        # identifier -> published profile, with its publish time
    "liteAccounts": {},    # profile identifier -> {email hash -> account}
    "forms": {},           # profile identifier -> forms
    "healthchecks": {},    # profile identifier -> last health check
    "transfers": [],       # BeginTransfer and EndTransfer reports
    "signups": [],
    "tokens": {},          # issued service tokens: client id -> secret
    "received": {},        # endpoint identifier -> files received
    "subscriptions": {},   # broker identifier -> {subscriber -> groups}
}


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def key_numbers():
    """The stand-in Access key's modulus and exponent, read with openssl."""
    text = subprocess.run(["openssl", "rsa", "-in", ARGS.key, "-noout", "-modulus"], capture_output=True, text=True, check=True).stdout
    modulus = bytes.fromhex(text.strip().split("=", 1)[1])
    return b64url(modulus), b64url((65537).to_bytes(3, "big"))


def sign_token(email, sub, lifetime):
    header = b64url(json.dumps({"alg": "RS256", "kid": "standin", "typ": "JWT"}).encode())
    payload = b64url(json.dumps({"email": email, "sub": sub, "exp": int(time.time()) + lifetime}).encode())
    signed = (header + "." + payload).encode()
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", ARGS.key], input=signed, capture_output=True, check=True).stdout
    return header + "." + payload + "." + b64url(signature)


def body_json(raw):
    """RestSharp may send a JSON text serialized once more as a JSON string."""
    if not raw:
        return None
    value = json.loads(raw)
    if isinstance(value, str):
        value = json.loads(value)
    return value


def parse_time(value):
    try:
        return datetime.fromisoformat(str(value).replace("Z", "+00:00")[:26]).timestamp()
    except ValueError:
        return 0


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        print("%s %s" % (self.headers.get("Host"), fmt % args), flush=True)

    def answer(self, status, value=None, text=None):
        data = (text if text is not None else json.dumps(value if value is not None else {})).encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/plain" if text is not None else "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urlparse(self.path)
        path = url.path.strip("/").lower()
        query = parse_qs(url.query)
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        identifier = host.split(".")[0]
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            with LOCK:
                if path == "_state":
                    return self.answer(200, STATE)
                if path == "wanip":
                    return self.answer(200, text=self.client_address[0])
                if path.startswith("cdn-cgi/access/"):
                    return self.access(path, query)
                if path.startswith("transfer/is") or path == "transfer/receive":
                    return self.endpoint(identifier, path, raw)
                if path.startswith("broker/"):
                    return self.broker(identifier, path, body_json(raw))
                if identifier == ARGS.central:
                    return self.central(method, path, query, raw)
                return self.answer(404, {"error": "unknown route"})
        except Exception as ex:  # a malformed request gets its own error
            return self.answer(400, {"error": str(ex)})

    # Cloudflare Access: its certificates, and a token for tries
    def access(self, path, query):
        if path == "cdn-cgi/access/certs":
            n, e = key_numbers()
            return self.answer(200, {"keys": [{"kid": "standin", "kty": "RSA", "alg": "RS256", "use": "sig", "n": n, "e": e}]})
        if path == "cdn-cgi/access/token":
            email = query.get("email", ["user@example.test"])[0]
            lifetime = int(query.get("lifetime", ["3600"])[0])
            return self.answer(200, text=sign_token(email, query.get("sub", [email])[0], lifetime))
        return self.answer(404)

    # Another endpoint of the network
    def endpoint(self, identifier, path, raw):
        if path == "transfer/isonline":
            return self.answer(200, True)
        if hashlib.sha256(raw).hexdigest() != (self.headers.get("X-FILEHASH") or "").lower():
            return self.answer(400, {"error": "hash does not match"})
        STATE["received"].setdefault(identifier, []).append({
            "fileName": self.headers.get("X-FILENAME"),
            "sender": self.headers.get("X-SENDER"),
            "liteAccount": self.headers.get("X-LITEACCOUNT"),
            "fileHash": self.headers.get("X-FILEHASH"),
            "content": base64.b64encode(raw).decode(),
        })
        return self.answer(200)

    # A broker instance: subscriptions checked against its password
    def broker(self, identifier, path, body):
        expected = hashlib.sha256(ARGS.broker_password.encode()).hexdigest()
        if body.get("PasswordHash") != expected:
            return self.answer(401, {"error": "wrong password"})
        subscriptions = STATE["subscriptions"].setdefault(identifier, {})
        if path == "broker/subscribe":
            subscriptions[body["ProfileIdentifier"]] = body.get("Groups") or []
            return self.answer(200)
        if path == "broker/unsubscribe" and body["ProfileIdentifier"] in subscriptions:
            del subscriptions[body["ProfileIdentifier"]]
            return self.answer(200)
        return self.answer(404)

    def token_valid(self):
        client_id = self.headers.get("CF-Access-Client-Id")
        return client_id in STATE["tokens"] and STATE["tokens"][client_id] == self.headers.get("CF-Access-Client-Secret")

    # The central directory server
    def central(self, method, path, query, raw):
        body = body_json(raw) if method == "POST" else None
        if path == "status":
            return self.answer(200, {"status": "OK"})
        if path == "token/validate":
            return self.answer(200 if self.token_valid() else 403)
        if path == "token/issue":
            if (self.headers.get("CF-Access-Client-Id"), self.headers.get("CF-Access-Client-Secret")) != (ARGS.shared_id, ARGS.shared_secret):
                return self.answer(403)
            client_id, secret = uuid.uuid4().hex + ".access", secrets.token_hex(32)
            STATE["tokens"][client_id] = secret
            return self.answer(200, {"ClientId": client_id, "ClientSecret": secret})
        if path == "token/revoke":
            STATE["tokens"].clear()
            return self.answer(200)
        if path == "publish/profile":
            body["PublishedAt"] = time.time()
            STATE["profiles"][body["ProfileIdentifier"].lower()] = body
            return self.answer(200)
        if path == "publish/liteaccount":
            accounts = STATE["liteAccounts"].setdefault(query["profileIdentifier"][0], {})
            if body.get("pending"):
                accounts.pop(body["email"], None)
            else:
                accounts[body["email"]] = body
            return self.answer(200)
        if path == "publish/forms":
            STATE["forms"][query["profileIdentifier"][0]] = body
            return self.answer(200)
        if path == "search/forms":
            wanted = (body.get("SearchCriteria") or "").lower()
            return self.answer(200, [dict(form, ProfileIdentifier=profile) for profile in body.get("ProfileIdentifiers") or []
                                     for form in STATE["forms"].get(profile, []) if wanted in (form.get("Title") or "").lower()])
        if path == "healthcheck":
            STATE["healthchecks"][body["ProfileIdentifier"]] = body
            return self.answer(200)
        if path == "search/profiles":
            term = (body.get("SearchTerm") or "").lower()
            return self.answer(200, [p for p in STATE["profiles"].values() if not p.get("HideInPublicAddressBook") and (
                p["ProfileIdentifier"].lower() == term or term in (p.get("LegalName") or "").lower() or term in (p.get("TradingName") or "").lower())])
        if path == "search/updatedprofiles":
            since = parse_time(body.get("LastUpdated"))
            wanted = [i.lower() for i in body.get("ProfileIdentifiers") or []]
            return self.answer(200, [p for i, p in STATE["profiles"].items() if i in wanted and p["PublishedAt"] > since])
        if path in ("transfer/begin", "transfer/end"):
            STATE["transfers"].append(dict(body, Report=path))
            return self.answer(200)
        if path == "signup":
            STATE["signups"].append(body)
            return self.answer(200)
        if path == "billing/additional":
            # The billing stand-in answers unpaid
            return self.answer(402, {"paid": False})
        return self.answer(404, {"error": "unknown route"})


def main():
    global ARGS
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=5443)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--central", default="atlas")
    parser.add_argument("--shared-id", default="shared-client-id")
    parser.add_argument("--shared-secret", default="shared-client-secret")
    parser.add_argument("--broker-password", default="broker-password")
    ARGS = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(ARGS.cert, ARGS.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("Private network stand-in listening on %d" % ARGS.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
