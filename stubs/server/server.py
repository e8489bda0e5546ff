#!/usr/bin/env python3
"""Stand-in for the assistant.example server (HTTPS on 127.0.0.1:443): the assistant's sign-in,
voice chat and speech, and LORVITOR WORK's device pairing and jobs. The language model is a plain
stand-in that answers from the question itself. Under /stub/ it also serves the bot's /login and
the phone's side: pairing codes, queued actions, their results, revoking a device, and a server
that doesn't answer: /stub/stall holds the next request to a path for 50 s."""
import json, os, re, secrets, ssl, subprocess, sys, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

ACCOUNT = os.environ.get("LORVITOR_ACCOUNT", "Пользователь LORVITOR")
lock = threading.Lock()
login_codes, pair_codes = set(), {}       # one-time codes; a pairing code maps to its account
sessions, chats, jobs = {}, {}, {}        # session -> account; chat id -> account; chat job -> state
devices, work = {}, {}                    # device token -> device; work job id -> job
stalled = set()                           # paths whose next request gets no answer for 50 s


def hexcode():
    return secrets.token_hex(8).upper()


def answer(question):
    """The language-model stand-in: several sentences computed from the question."""
    words = re.findall(r"\w+", question)
    longest = max(words, key=len) if words else "—"
    letters = sum(ch.isalpha() for ch in question)
    return (f"Вы спросили: «{question.strip()}». В вопросе {len(words)} слов и {letters} букв, "
            f"самое длинное слово — «{longest}». Это ответ стенда без языковой модели.")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        sys.stderr.write('%s %s\n' % (self.client_address[1], args[0] % args[1:])); sys.stderr.flush()

    def send(self, status, body=None, headers=(), raw=None, kind="application/json"):
        data = raw if raw is not None else json.dumps(body if body is not None else {}, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        return json.loads(self.rfile.read(length) or b"{}") if length else {}

    def session(self):
        cookie = re.search(r"(?:^|;\s*)lorvitor_session=([^;]+)", self.headers.get("Cookie", ""))
        return cookie.group(1) if cookie and cookie.group(1) in sessions else None

    def bearer(self):
        auth = re.match(r"Bearer (\S+)$", self.headers.get("Authorization", ""))
        return sessions.get(auth.group(1)) if auth else None

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        path = urlsplit(self.path).path
        try:
            data = self.body() if method == "POST" else {}
        except ValueError:
            return self.send(400, {"error": "bad json"})
        with lock:
            stall = path in stalled
            stalled.discard(path)
        if stall:
            time.sleep(50)
        with lock:
            for pattern, verb, handler in ROUTES:
                match = re.fullmatch(pattern, path)
                if match and verb == method:
                    return handler(self, data, *match.groups())
        self.send(404, {"error": "not found"})

    # The assistant's sign-in and voice chat.
    def login(self, data):
        code = str(data.get("code", ""))
        if code not in login_codes:
            return self.send(401, {"error": "invalid code"})
        login_codes.discard(code)
        token = secrets.token_urlsafe(24)
        sessions[token] = ACCOUNT
        self.send(200, {}, [("Set-Cookie", f"lorvitor_session={token}; Secure; HttpOnly; Path=/")])

    def logout(self, data):
        sessions.pop(self.session(), None)
        self.send(200, {}, [("Set-Cookie", "lorvitor_session=; Secure; Path=/; Max-Age=0")])

    def new_chat(self, data):
        if not self.session():
            return self.send(401, {"error": "sign in"})
        cid = secrets.token_hex(6)
        chats[cid] = sessions[self.session()]
        self.send(200, {"id": cid})

    def send_text(self, data, cid):
        if not self.session() or cid not in chats:
            return self.send(401 if not self.session() else 404, {"error": "no chat"})
        job = secrets.token_hex(6)
        jobs[(cid, job)] = {"text": answer(str(data.get("text", ""))), "polls": 0, "done": False, "question": data.get("text")}
        self.send(200, {"job": job})

    def live(self, data, cid, job):
        state = jobs.get((cid, job))
        if not self.session() or state is None:
            return self.send(401 if not self.session() else 404, {"error": "no job"})
        # The answer grows over four polls, then the job is done.
        state["polls"] += 1
        full = state["text"]
        shown = full if state["done"] or state["polls"] >= 4 else full[: len(full) * state["polls"] // 4]
        state["done"] = state["done"] or shown == full
        self.send(200, {"text": shown, "done": state["done"], "error": ""})

    def interrupt(self, data, cid, job):
        state = jobs.get((cid, job))
        if state is not None:
            state["done"] = True
        self.send(200, {})

    def speech(self, data):
        if not self.session():
            return self.send(401, {"error": "sign in"})
        with tempfile.NamedTemporaryFile(suffix=".wav") as wav:
            subprocess.run(["espeak-ng", "-v", "ru", "-w", wav.name, str(data.get("text", ""))], check=True)
            audio = open(wav.name, "rb").read()
        self.send(200, raw=audio, kind="audio/wav")

    # LORVITOR WORK.
    def me(self, data):
        account = self.bearer()
        self.send(200, {"name": account}) if account else self.send(401, {"error": "sign in"})

    def pair(self, data):
        account = self.bearer()
        if not account:
            return self.send(401, {"error": "sign in"})
        code = hexcode()
        pair_codes[code] = account
        self.send(200, {"code": code})

    def connect(self, data):
        code = str(data.get("code", "")).upper()
        if code not in pair_codes:
            return self.send(401, {"error": "invalid code"})
        token = secrets.token_hex(16)
        devices[token] = {"token": token, "account": pair_codes.pop(code), "code": code, "name": data.get("name"),
                          "actions": list(data.get("actions") or []), "queue": [], "revoked": False}
        self.send(200, {"token": token})

    def device(self):
        found = devices.get(self.headers.get("X-Lorvitor-Device", ""))
        return found if found and not found["revoked"] else None

    def next_job(self, data):
        device = self.device()
        if not device:
            return self.send(401, {"error": "device unknown or revoked"})
        job = device["queue"].pop(0) if device["queue"] else None
        self.send(200, {"job": {"id": job, "action": work[job]["action"]} if job else None})

    def result(self, data, job):
        device = self.device()
        if not device or job not in work or work[job]["device"] != device["token"]:
            return self.send(401 if not device else 404, {"error": "no job"})
        work[job].update(done=True, ok=bool(data.get("ok")), output=str(data.get("output", "")))
        self.send(200, {})

    # The bot and the phone.
    def stub_login_code(self, data):
        code = hexcode()
        login_codes.add(code)
        self.send(200, {"code": code})

    def stub_pair_code(self, data):
        code = hexcode()
        pair_codes[code] = ACCOUNT
        self.send(200, {"code": code})

    def stub_devices(self, data):
        self.send(200, [{k: v for k, v in d.items() if k != "queue"} for d in devices.values()])

    def stub_queue(self, data, token):
        if token not in devices:
            return self.send(404, {"error": "no device"})
        job = secrets.token_hex(6)
        work[job] = {"id": job, "device": token, "action": str(data.get("action", "")), "done": False}
        devices[token]["queue"].append(job)
        self.send(200, {"id": job})

    def stub_job(self, data, job):
        self.send(200, work[job]) if job in work else self.send(404, {"error": "no job"})

    def stub_revoke(self, data, token):
        if token not in devices:
            return self.send(404, {"error": "no device"})
        devices[token]["revoked"] = True
        self.send(200, {})

    def stub_stall(self, data):
        stalled.add(str(data.get("path", "")))
        self.send(200, {})

    def stub_chats(self, data):
        self.send(200, [{"chat": c, "job": j, "question": s["question"], "polls": s["polls"], "done": s["done"]}
                        for (c, j), s in jobs.items()])


ROUTES = [
    (r"/api/login", "POST", Handler.login),
    (r"/api/logout", "POST", Handler.logout),
    (r"/api/chats", "POST", Handler.new_chat),
    (r"/api/chats/(\w+)/send", "POST", Handler.send_text),
    (r"/api/chats/(\w+)/live/(\w+)", "GET", Handler.live),
    (r"/api/chats/(\w+)/live/(\w+)/interrupt", "POST", Handler.interrupt),
    (r"/api/speech", "POST", Handler.speech),
    (r"/api/me", "GET", Handler.me),
    (r"/api/work/pair", "POST", Handler.pair),
    (r"/api/work/connect", "POST", Handler.connect),
    (r"/api/work/next", "POST", Handler.next_job),
    (r"/api/work/results/(\w+)", "POST", Handler.result),
    (r"/stub/login-code", "POST", Handler.stub_login_code),
    (r"/stub/pair-code", "POST", Handler.stub_pair_code),
    (r"/stub/devices", "GET", Handler.stub_devices),
    (r"/stub/devices/(\w+)/jobs", "POST", Handler.stub_queue),
    (r"/stub/devices/(\w+)/revoke", "POST", Handler.stub_revoke),
    (r"/stub/jobs/(\w+)", "GET", Handler.stub_job),
    (r"/stub/chats", "GET", Handler.stub_chats),
    (r"/stub/stall", "POST", Handler.stub_stall),
]

if __name__ == "__main__":
    folder = sys.argv[1]
    server = ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("LORVITOR_PORT", "443"))), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(folder, "server.crt"), os.path.join(folder, "server.key"))
    # The handshake runs in each request's own thread, so a slow client can't hold up the others.
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    server.serve_forever()
