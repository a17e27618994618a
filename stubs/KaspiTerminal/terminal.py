# Stand-in for the Kaspi POS terminal (a device): the v2 calls the till's adapter makes, over HTTPS on port 8080.
#   python3 terminal.py <address> <certificate> <key>        (start.sh runs it inside its network namespace)
# register and revoke issue tokens; deviceinfo, payment, refund, status and actualize need the access token. A payment
# or refund answers "wait"; a status (or actualize) poll of its process then answers "success" with the cheque.
import datetime, http.server, json, ssl, sys, threading, urllib.parse, uuid

TERMINAL = {"terminalId": "T-STAND-IN", "serialNum": "SN-0001", "posNum": "POS-1"}
tokens = {}        # access token -> refresh token
processes = {}     # process id -> {"kind", "amount", "method", "transactionId"}
gate = threading.Lock()


def issue():
    access, refresh = uuid.uuid4().hex, uuid.uuid4().hex
    tokens[access] = refresh
    expires = datetime.datetime.utcnow() + datetime.timedelta(hours=5 + 12)   # UTC+5, twelve hours ahead
    return {"accessToken": access, "refreshToken": refresh, "expirationDate": expires.strftime("%Y-%m-%d %H:%M:%S")}


def result(process_id):
    process = processes[process_id]
    sign = "-" if process["kind"] == "refund" else ""
    return {"processId": process_id, "status": "success", "transactionId": process["transactionId"], "chequeInfo": {
        "terminalId": TERMINAL["terminalId"], "bin": "000000000000", "storeName": "Магазин", "city": "Алматы",
        "address": "ул. Абая, 1", "date": datetime.datetime.now().strftime("%d.%m.%Y %H:%M"), "status": "success",
        "method": process["method"], "amount": f"{sign}{process['amount']} ₸", "orderNumber": process["transactionId"],
        "type": process["kind"]}}


class Terminal(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        path = url.path.removeprefix("/v2/")
        with gate:
            if path == "register":
                return self.answer(200, issue())
            if path == "revoke":
                if query.get("refreshToken") not in tokens.values():
                    return self.answer(401)
                return self.answer(200, issue())
            if self.headers.get("accesstoken") not in tokens:
                return self.answer(401)
            if path == "deviceinfo":
                return self.answer(200, TERMINAL)
            if path in ("payment", "refund"):
                if path == "refund" and not any(p["transactionId"] == query.get("transactionId") and p["kind"] == "payment"
                                                for p in processes.values()):
                    return self.answer(200, None, 1)
                process_id = uuid.uuid4().hex[:12]
                processes[process_id] = {"kind": path, "amount": int(query["amount"]), "method": query.get("method", "qr"),
                                         "transactionId": uuid.uuid4().hex[:10]}
                return self.answer(200, {"processId": process_id, "status": "wait"})
            if path in ("status", "actualize") and query.get("processId") in processes:
                return self.answer(200, result(query["processId"]))
            return self.answer(404)

    def answer(self, status, data=None, code=0):
        body = json.dumps({"statusCode": code, "data": data}, ensure_ascii=False).encode() if status == 200 else b""
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)
        print(self.command, self.path, status, flush=True)


server = http.server.ThreadingHTTPServer((sys.argv[1], 8080), Terminal)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[2], sys.argv[3])
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"Kaspi terminal stand-in on https://{sys.argv[1]}:8080/", flush=True)
server.serve_forever()
