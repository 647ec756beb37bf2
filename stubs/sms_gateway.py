# Stand-in for the SMS providers that SendClass talks to, which can't be reached from here:
# supplier 2's HTTP GET API (plain HTTP on PORT), supplier 3's BulkSMS form POST (HTTPS on PORT+1)
# and Twilio's REST API (reached through PORT as an https_proxy). It stores each message whose
# sender, receiver and text are non-empty as one JSON line in FOLDER/outbox.jsonl and answers with
# its line number; any other message is refused with 400.
# Start: python3 stubs/sms_gateway.py PORT FOLDER
import json, os, ssl, subprocess, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
CERT, KEY = os.path.join(HERE, "cert.pem"), os.path.join(HERE, "key.pem")
PORT, OUTBOX = int(sys.argv[1]), os.path.join(sys.argv[2], "outbox.jsonl")
lock = threading.Lock()


def store(sender, receiver, text):
    if not (sender and receiver and text):
        return None
    with lock:
        with open(OUTBOX, "a+", encoding="utf-8") as f:
            f.seek(0)
            number = sum(1 for _ in f) + 1
            f.write(json.dumps({"from": sender, "to": receiver, "text": text}) + "\n")
    return number


class Gateway(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body, kind="text/plain"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def reply(self, number):
        self.answer(400, "refused") if number is None else self.answer(200, str(number))

    def do_GET(self):
        q = {k: v[0] for k, v in parse_qs(urlsplit(self.path).query).items()}
        self.reply(store(q.get("SenderCellNumber"), q.get("CellNumber"), q.get("MessageString")))

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        f = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode("utf-8")).items()}
        if not urlsplit(self.path).path.endswith("/Messages.json"):
            return self.reply(store(f.get("from"), f.get("to"), f.get("text")))
        number = store(f.get("From"), f.get("To"), f.get("Body"))
        if number is None:
            return self.answer(400, '{"code": 21604, "message": "To, From and Body are required", "status": 400}', "application/json")
        message = {"sid": "SM%032d" % number, "to": f["To"], "from": f["From"], "body": f["Body"], "status": "queued"}
        self.answer(201, json.dumps(message), "application/json")

    def do_CONNECT(self):
        # Tunnel: answer 200, then speak TLS on this connection and serve its requests here.
        self.send_response(200)
        self.end_headers()
        self.request = tls.wrap_socket(self.request, server_side=True)
        self.setup()
        self.close_connection = False


if not os.path.exists(CERT):  # its own subject: Mono fails on two trusted certificates with one subject
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                    "-keyout", KEY, "-out", CERT, "-subj", "/CN=localhost/OU=" + os.urandom(8).hex(),
                    "-addext", "subjectAltName=DNS:localhost,DNS:api.twilio.com"], check=True)
subprocess.run(["cert-sync", "--user", CERT], check=True, stdout=subprocess.DEVNULL)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(CERT, KEY)
secure = ThreadingHTTPServer(("localhost", PORT + 1), Gateway)
secure.socket = tls.wrap_socket(secure.socket, server_side=True)
threading.Thread(target=secure.serve_forever, daemon=True).start()
ThreadingHTTPServer(("localhost", PORT), Gateway).serve_forever()
