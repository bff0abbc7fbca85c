#!/usr/bin/env python3
# Stand-in for Quadeno's server at https://aide.example, not the real one: a plain HTTPS JSON
# server (Python standard library only, state in memory) that speaks a visit, lane and standby
# protocol of its own (the routes below) to the engine stand-in and the service, and has an operator
# side (/op/...) that a test or a person drives with curl: accept a visit by PIN, run a job, offer
# consent, end, restart, start sessions on an installed PC, uninstall, update, go offline.
import argparse
import base64
import hmac
import json
import os
import random
import re
import secrets
import ssl
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

STATE_DIR = os.environ.get("ADMININ_SERVER_DIR", "/tmp/adminin-server")
POLL_WAIT_S = 10.0
# A visit nobody accepted within 15 minutes expires, as the visit's text says.
PENDING_S = 15 * 60
KNOCK = re.compile(r"^[A-Za-z0-9_-]{16,64}$")
PC_ID = re.compile(r"^[A-Za-z0-9_-]{6,64}$")
PC_KEY = re.compile(r"^[A-Za-z0-9_-]{43}$")
JOB_KINDS = ("screens", "windows", "screenshot", "focus", "input", "snapshot", "run")
# Jobs that look at or act in the person's session go to the desktop lane, the rest to the
# system lane, unless the operator names the lane.
DESKTOP_KINDS = ("screens", "windows", "screenshot", "focus", "input")
ALL_CAPS = ["screen", "control", "desktop", "system"]
PURPOSES = ("help", "consent", "check")
# A visit is open while pending, active, or restarting (its engine said bye after a restart was
# asked; the return start resumes it).
OPEN = ("pending", "active", "restarting")


def now_iso(t=None):
    return time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(time.time() if t is None else t))


class Fail(Exception):
    def __init__(self, status, error):
        Exception.__init__(self, error)
        self.status = status
        self.error = error


class Offline(Exception):
    pass


class State:
    """Everything the server knows, guarded by one lock; `changed` wakes the long-polls."""

    def __init__(self):
        self.lock = threading.Lock()
        self.changed = threading.Condition(self.lock)
        self.visits = {}        # sid -> visit
        self.sessions = {}      # sid -> standby session
        self.pcs = {}           # pc id -> installed PC
        self.offline_until = 0.0
        self.next_job = 1

    # ------------------------------------------------------------------ helpers

    def offline(self):
        return time.time() < self.offline_until

    def job_id(self):
        j = "j%d" % self.next_job
        self.next_job += 1
        return j

    def new_pin(self):
        used = {v["pin"] for v in self.visits.values() if v["state"] in OPEN}
        while True:
            pin = "%03d %03d" % (random.randrange(1000), random.randrange(1000))
            if pin not in used:
                return pin

    def keyed(self, table, what, body):
        """The visit or session that the engine names by sid, once its key matches."""
        x = table.get(text(body, "sid"))
        if x is None:
            raise Fail(404, "unknown " + what)
        if not hmac.compare_digest(x["key"], text(body, "key")):
            raise Fail(401, "bad key")
        return x

    def visit(self, body):
        return self.keyed(self.visits, "visit", body)

    def visit_by(self, body):
        """The visit an operator names by PIN (spaces optional) or by sid."""
        sid = text(body, "sid")
        if sid:
            if sid in self.visits:
                return self.visits[sid]
            raise Fail(404, "unknown visit")
        pin = re.sub(r"\s+", "", text(body, "pin"))
        for v in self.visits.values():
            if v["pin"].replace(" ", "") == pin and v["state"] in OPEN:
                return v
        raise Fail(404, "no open visit with that pin")

    def session(self, body):
        return self.keyed(self.sessions, "session", body)

    def lane(self, s, name):
        if name not in s["lanes"]:
            s["lanes"][name] = {"state": "waiting", "queue": [], "polled": None,
                                "done": [], "bye": None}
        return s["lanes"][name]

    def pc_of(self, pc, auth):
        p = self.pcs.get(pc or "")
        if p is None:
            raise Fail(404, "unknown pc")
        given = auth[3:] if auth.startswith("PC ") else ""
        if not hmac.compare_digest(p["key"], given):
            raise Fail(401, "bad key")
        return p

    def pc_named(self, body):
        p = self.pcs.get(text(body, "pc"))
        if p is None:
            raise Fail(404, "unknown pc")
        return p

    def post_visit(self, v, event):
        v["queue"].append(event)
        self.changed.notify_all()

    def post_lane(self, s, name, event):
        self.lane(s, name)["queue"].append(event)
        self.changed.notify_all()

    def post_pc(self, p, event):
        p["queue"].append(event)
        self.changed.notify_all()

    def end_session(self, s, why):
        if s["state"] in ("ended", "stopped", "done"):
            return
        s["state"] = why
        s["ended_at"] = now_iso()
        # Lanes that poll later are told at once (l_poll).
        for name in list(s["lanes"]):
            self.post_lane(s, name, {"what": "end"})

    def wait(self, ready, body):
        """Long-poll: holds the lock (entered by the caller) until ready() or the wait the
        body asks for (0 to 10 s, 10 when it says nothing)."""
        deadline = time.time() + min(POLL_WAIT_S, max(0.0, float(number(body, "wait", POLL_WAIT_S))))
        while True:
            if self.offline():
                raise Offline()
            if ready():
                return
            left = deadline - time.time()
            if left <= 0:
                return
            self.changed.wait(left)

    # ------------------------------------------------------------------ views

    def view(self):
        def visit(v):
            return {k: v[k] for k in ("sid", "pin", "state", "knock", "exe_ver", "back",
                                      "created", "accepted_at", "polled", "jobs", "offer",
                                      "answers", "restarts", "bye")}

        def session(s):
            d = {k: s[k] for k in ("sid", "key", "pc", "purpose", "reason", "caps", "state",
                                   "created", "ended_at", "offer", "answers")}
            d["lanes"] = {n: {k: l[k] for k in ("state", "polled", "done", "bye")}
                          for n, l in s["lanes"].items()}
            return d

        def pc(p):
            d = {k: p[k] for k in ("pc", "caps", "connect", "checks", "accepted_at", "old_pc",
                                   "from_visit", "events", "last_check", "polled")}
            d["connected"] = p["polled"] is not None and time.time() - p["polled_t"] < 15
            return d

        return {"ok": True, "offline": self.offline(),
                "visits": [visit(v) for v in self.visits.values()],
                "sessions": [session(s) for s in self.sessions.values()],
                "pcs": [pc(p) for p in self.pcs.values()]}


STATE = State()


def text(body, k):
    v = body.get(k) if isinstance(body, dict) else None
    return v if isinstance(v, str) else ""


def number(body, k, default=None):
    v = body.get(k)
    if isinstance(v, bool) or not isinstance(v, (int, float)):
        if default is None:
            raise Fail(400, "%s must be a number" % k)
        return default
    return int(v)


# ---------------------------------------------------------------------- visit (engine)

def v_start(st, body, q, auth):
    knock = text(body, "knock")
    if not KNOCK.match(knock):
        raise Fail(400, "bad knock")
    back = number(body, "back", 0)
    old = st.visits.get(text(body, "sid")) if back > 0 else None
    if old is not None and old["state"] in OPEN:
        # A return after a restart: the same visit goes on under a new key (the engine never
        # saves its key); an accepted visit is accepted again at once.
        old["key"] = secrets.token_urlsafe(24)
        old["knock"] = knock
        old["back"] = back
        old["bye"] = None
        old["queue"] = []
        # The restart is over: the next end of this visit is its own.
        old["restarts"] = []
        old["state"] = "active" if old["accepted_at"] else "pending"
        if old["state"] == "active":
            old["queue"].append({"what": "accepted"})
        st.changed.notify_all()
        return {"ok": True, "sid": old["sid"], "key": old["key"], "pin": old["pin"],
                "resumed": True}
    sid = "v" + secrets.token_hex(6)
    v = {"sid": sid, "key": secrets.token_urlsafe(24), "pin": st.new_pin(), "knock": knock,
         "exe_ver": text(body, "exe_ver"), "back": back, "state": "pending",
         "created": now_iso(), "created_t": time.time(), "accepted_at": None, "polled": None,
         "queue": [], "jobs": [], "offer": None, "answers": [], "restarts": [], "bye": None,
         "refuse_answer": False}
    st.visits[sid] = v
    return {"ok": True, "sid": sid, "key": v["key"], "pin": v["pin"], "resumed": False}


def v_poll(st, body, q, auth):
    v = st.visit(body)
    v["polled"] = now_iso()
    key = v["key"]

    def ready():
        if v["state"] == "pending" and time.time() - v["created_t"] > PENDING_S:
            v["state"] = "expired"
            v["queue"].append({"what": "expired"})
        return bool(v["queue"]) or v["key"] != key

    st.wait(ready, body)
    if v["key"] != key:
        # The engine that asked has gone (a return resumed the visit under a new key): the
        # events are the new engine's.
        raise Fail(401, "the visit was resumed by another engine")
    events, v["queue"] = v["queue"], []
    return {"ok": True, "events": events}


def v_done(st, body, q, auth):
    v = st.visit(body)
    jid = text(body, "id")
    for j in v["jobs"]:
        if j["id"] == jid:
            j["done"] = now_iso()
            if "result" in body:
                j["result"] = body["result"]
            return {"ok": True}
    raise Fail(404, "unknown job")


def check_answer(a, offer):
    """The fields of a consent answer; returns the error, or None when it can be taken."""
    if not isinstance(a, dict):
        return "the answer is not an object"
    kind = a.get("answer")
    if kind not in ("accepted", "once", "failed"):
        return "unknown answer"
    if offer is None:
        return "no consent was offered"
    if a.get("pc") != offer["pc"]:
        return "not the pc that was offered"
    if kind != "accepted":
        return None
    caps = a.get("caps")
    if not isinstance(caps, list) or any(c not in ALL_CAPS for c in caps):
        return "bad caps"
    if a.get("connect") not in ("background", "ask") or not isinstance(a.get("checks"), bool):
        return "bad connect or checks"
    if not offer.get("widen") and not PC_KEY.match(a.get("pc_key") or ""):
        return "bad pc_key"
    return None


def take_answer(st, holder, a, from_visit):
    """Records a consent answer; an accepted one installs or widens the PC."""
    offer = holder["offer"]
    error = check_answer(a, offer)
    if error is None and a.get("answer") == "accepted" and holder.get("refuse_answer"):
        # Set by /op/consent so the "result-failed" path can be seen.
        holder["refuse_answer"] = False
        error = "the operator refused this answer"
    holder["answers"].append({"at": now_iso(), "answer": a, "ok": error is None,
                              "error": error or ""})
    if error is not None:
        raise Fail(409, error)
    if a["answer"] != "accepted":
        return {"ok": True, "error": ""}
    p = st.pcs.get(a["pc"])
    if offer.get("widen"):
        if p is None:
            raise Fail(409, "widen of a pc that is not installed")
        p.update(caps=a["caps"], connect=a["connect"], checks=a["checks"])
    else:
        st.pcs[a["pc"]] = {"pc": a["pc"], "key": a["pc_key"], "caps": a["caps"],
                           "connect": a["connect"], "checks": a["checks"],
                           "accepted_at": now_iso(), "old_pc": a.get("old_pc"),
                           "from_visit": from_visit, "events": [], "queue": [],
                           "last_check": None, "polled": None, "polled_t": 0.0,
                           "exe_path": None}
    return {"ok": True, "error": ""}


def v_consent(st, body, q, auth):
    v = st.visit(body)
    return take_answer(st, v, body.get("answer"), v["sid"])


def v_bye(st, body, q, auth):
    v = st.visit(body)
    v["bye"] = text(body, "reason") or "bye"
    if v["state"] in ("pending", "active"):
        # After a restart was asked, the engine's end is the restart's: the visit waits for its
        # return.
        v["state"] = "restarting" if v["restarts"] else "ended"
    st.changed.notify_all()
    return {"ok": True}


# ---------------------------------------------------------------------- lane (engine -Sid)

def l_poll(st, body, q, auth):
    s = st.session(body)
    name = text(body, "lane") or "desktop"
    lane = st.lane(s, name)
    lane["polled"] = now_iso()
    # A lane that polls runs, also one that comes back after it ended (-Back 1).
    lane["state"] = "running"
    if s["state"] in ("ended", "stopped", "done") and not lane["queue"]:
        lane["queue"].append({"what": "end"})
    st.wait(lambda: bool(lane["queue"]), body)
    events, lane["queue"] = lane["queue"], []
    if any(e.get("what") == "end" for e in events):
        lane["state"] = "ended"
    return {"ok": True, "events": events}


def l_done(st, body, q, auth):
    s = st.session(body)
    lane = st.lane(s, text(body, "lane") or "desktop")
    entry = {"id": text(body, "id"), "at": now_iso()}
    if "result" in body:
        entry["result"] = body["result"]
    lane["done"].append(entry)
    if s["purpose"] == "check" and entry["id"] == "check":
        st.pcs[s["pc"]]["last_check"] = {"at": entry["at"], "sid": s["sid"],
                                         "result": body.get("result")}
        s["state"] = "done"
        s["ended_at"] = entry["at"]
        lane["state"] = "ended"
    return {"ok": True}


def l_consent(st, body, q, auth):
    s = st.session(body)
    reply = take_answer(st, s, body.get("answer"), None)
    if s["purpose"] == "consent":
        # A consent session exists for that one question: once answered it is over.
        st.end_session(s, "done")
    return reply


def l_bye(st, body, q, auth):
    s = st.session(body)
    lane = st.lane(s, text(body, "lane") or "desktop")
    lane["bye"] = text(body, "reason") or "bye"
    lane["state"] = "ended"
    return {"ok": True}


# ---------------------------------------------------------------------- standby (the service)

def c_poll(st, body, q, auth):
    p = st.pc_of(q.get("pc"), auth)
    p["polled"] = now_iso()
    p["polled_t"] = time.time()
    st.wait(lambda: bool(p["queue"]), body)
    events, p["queue"] = p["queue"], []
    p["polled_t"] = time.time()
    return {"ok": True, "events": events}


def c_event(st, body, q, auth):
    p = st.pc_of(q.get("pc"), auth)
    what = text(body, "what")
    if not what:
        raise Fail(400, "no what")
    event = dict(body)
    event["at"] = now_iso()
    p["events"].append(event)
    s = st.sessions.get(text(body, "sid"))
    if s is not None and s["pc"] == p["pc"]:
        if what in ("refused", "expired", "ended"):
            st.end_session(s, what)
        elif what in ("allowed", "running") and s["state"] == "sent":
            s["state"] = "live"
    return {"ok": True}


def c_update(st, body, q, auth):
    p = st.pc_of(q.get("pc"), auth)
    if not p.get("exe_path"):
        raise Fail(404, "no update waiting")
    try:
        with open(p["exe_path"], "rb") as f:
            data = f.read()
    except OSError as e:
        raise Fail(404, "the update cannot be read: %s" % e.strerror)
    return {"ok": True, "exe": base64.b64encode(data).decode("ascii")}


# ---------------------------------------------------------------------- operator

def op_state(st, body, q, auth):
    return st.view()


def op_accept(st, body, q, auth):
    v = st.visit_by(body)
    if v["state"] != "pending":
        raise Fail(409, "the visit is " + v["state"])
    v["state"] = "active"
    v["accepted_at"] = now_iso()
    st.post_visit(v, {"what": "accepted"})
    return {"ok": True, "sid": v["sid"]}


def op_close_visit(what, state):
    def handler(st, body, q, auth):
        v = st.visit_by(body)
        if v["state"] not in OPEN:
            raise Fail(409, "the visit is " + v["state"])
        v["state"] = state
        st.post_visit(v, {"what": what})
        return {"ok": True, "sid": v["sid"]}
    return handler


def op_job(st, body, q, auth):
    kind = text(body, "kind")
    if kind not in JOB_KINDS:
        raise Fail(400, "unknown kind")
    sid = text(body, "sid")
    jid = st.job_id()
    if sid in st.visits:
        v = st.visits[sid]
        if v["state"] not in ("pending", "active"):
            raise Fail(409, "the visit is " + v["state"])
        v["jobs"].append({"id": jid, "kind": kind, "at": now_iso(), "done": None})
        st.post_visit(v, {"what": "job", "kind": kind, "id": jid})
        return {"ok": True, "id": jid}
    s = st.sessions.get(sid)
    if s is None:
        raise Fail(404, "unknown sid")
    lane = text(body, "lane") or ("desktop" if kind in DESKTOP_KINDS else "system")
    st.post_lane(s, lane, {"what": "job", "kind": kind, "id": jid})
    return {"ok": True, "id": jid, "lane": lane}


def offer_of(body, pc, widen):
    caps = body.get("caps", ALL_CAPS)
    return {"what": "consent", "pc": pc, "caps": caps,
            "connect": body.get("connect", "background"),
            "checks": body.get("checks", True),
            "widen": body.get("widen", widen)}


def op_consent(st, body, q, auth):
    sid = text(body, "sid")
    if sid in st.visits:
        v = st.visits[sid]
        # One PC id per visit: a second offer names the same PC.
        pc = v["offer"]["pc"] if v["offer"] else "pc-" + secrets.token_hex(5)
        event = offer_of(body, pc, False)
        v["offer"] = {k: event[k] for k in event if k != "what"}
        v["refuse_answer"] = body.get("refuse_answer") is True
        st.post_visit(v, event)
        return {"ok": True, "pc": pc}
    s = st.sessions.get(sid)
    if s is None:
        raise Fail(404, "unknown sid")
    event = offer_of(body, s["pc"], True)
    s["offer"] = {k: event[k] for k in event if k != "what"}
    s["refuse_answer"] = body.get("refuse_answer") is True
    st.post_lane(s, text(body, "lane") or "desktop", event)
    return {"ok": True, "pc": s["pc"]}


def op_end(st, body, q, auth):
    sid = text(body, "sid")
    if sid in st.sessions:
        return op_stop(st, {"pc": st.sessions[sid]["pc"], "sid": sid}, q, auth)
    return op_close_visit("end", "closed")(st, body, q, auth)


def op_restart(st, body, q, auth):
    v = st.visit_by(body)
    delay = number(body, "delay_s", 60)
    v["restarts"].append({"at": now_iso(), "delay_s": delay})
    st.post_visit(v, {"what": "restart", "delay_s": delay})
    return {"ok": True, "sid": v["sid"]}


def op_offline(st, body, q, auth):
    seconds = number(body, "seconds")
    st.offline_until = time.time() + max(0, seconds)
    st.changed.notify_all()
    return {"ok": True, "until": now_iso(st.offline_until)}


def op_session(st, body, q, auth):
    p = st.pc_named(body)
    purpose = text(body, "purpose") or "help"
    if purpose not in PURPOSES:
        raise Fail(400, "unknown purpose")
    sid = "s" + secrets.token_hex(6)
    s = {"sid": sid, "key": secrets.token_urlsafe(24), "pc": p["pc"], "purpose": purpose,
         "reason": text(body, "reason"), "caps": list(p["caps"]), "state": "sent",
         "created": now_iso(), "ended_at": None, "lanes": {}, "offer": None,
         "answers": [], "refuse_answer": False}
    st.sessions[sid] = s
    if purpose == "consent":
        # The question itself waits on the desktop lane that the session starts.
        event = offer_of(body, p["pc"], True)
        s["offer"] = {k: event[k] for k in event if k != "what"}
        st.post_lane(s, "desktop", event)
    st.post_pc(p, {"what": "session", "sid": sid, "key": s["key"], "purpose": purpose,
                   "reason": s["reason"], "caps": s["caps"]})
    return {"ok": True, "sid": sid, "key": s["key"]}


def op_stop(st, body, q, auth):
    p = st.pc_named(body)
    s = st.sessions.get(text(body, "sid"))
    if s is None or s["pc"] != p["pc"]:
        raise Fail(404, "unknown session of that pc")
    st.post_pc(p, {"what": "stop", "sid": s["sid"]})
    st.end_session(s, "stopped")
    return {"ok": True, "sid": s["sid"]}


def op_restart_pc(st, body, q, auth):
    p = st.pc_named(body)
    delay = number(body, "delay_s", 60)
    st.post_pc(p, {"what": "restart", "delay_s": delay})
    return {"ok": True}


def op_uninstall(st, body, q, auth):
    p = st.pc_named(body)
    st.post_pc(p, {"what": "uninstall"})
    return {"ok": True}


def op_update(st, body, q, auth):
    p = st.pc_named(body)
    path = text(body, "exe_path")
    if not os.path.isfile(path):
        raise Fail(400, "no file at exe_path")
    p["exe_path"] = path
    st.post_pc(p, {"what": "update"})
    return {"ok": True}


ROUTES = {
    ("POST", "/v/start"): v_start, ("POST", "/v/poll"): v_poll, ("POST", "/v/done"): v_done,
    ("POST", "/v/consent"): v_consent, ("POST", "/v/bye"): v_bye,
    ("POST", "/l/poll"): l_poll, ("POST", "/l/done"): l_done,
    ("POST", "/l/consent"): l_consent, ("POST", "/l/bye"): l_bye,
    ("POST", "/c/standby/poll"): c_poll, ("POST", "/c/standby/event"): c_event,
    ("POST", "/c/standby/update"): c_update,
    ("GET", "/op/state"): op_state,
    ("POST", "/op/accept"): op_accept, ("POST", "/op/refuse"): op_close_visit("refused", "refused"),
    ("POST", "/op/expire"): op_close_visit("expired", "expired"), ("POST", "/op/job"): op_job,
    ("POST", "/op/consent"): op_consent, ("POST", "/op/end"): op_end,
    ("POST", "/op/restart"): op_restart, ("POST", "/op/offline"): op_offline,
    ("POST", "/op/session"): op_session, ("POST", "/op/stop"): op_stop,
    ("POST", "/op/restart-pc"): op_restart_pc, ("POST", "/op/uninstall"): op_uninstall,
    ("POST", "/op/update"): op_update,
}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "AdminIN-stand-in/1"
    # Idle keep-alive connections and stalled clients give their thread back after this.
    timeout = 60

    def do_GET(self):
        self.handle_one("GET")

    def do_POST(self):
        self.handle_one("POST")

    def handle_one(self, method):
        parts = urlsplit(self.path)
        q = {k: v[-1] for k, v in parse_qs(parts.query).items()}
        status, reply = 200, None
        try:
            length = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(length) if length > 0 else b""
            try:
                body = json.loads(raw.decode("utf-8-sig")) if raw.strip() else {}
            except ValueError:
                raise Fail(400, "the body is not JSON")
            if not isinstance(body, dict):
                raise Fail(400, "the body is not a JSON object")
            handler = ROUTES.get((method, parts.path))
            if handler is None:
                raise Fail(404, "no such route")
            with STATE.lock:
                if not parts.path.startswith("/op/") and STATE.offline():
                    raise Offline()
                reply = handler(STATE, body, q, self.headers.get("Authorization") or "")
        except Offline:
            status, reply = 503, {"ok": False, "error": "offline"}
        except Fail as f:
            status, reply = f.status, {"ok": False, "error": f.error}
        except Exception as e:  # a bug here must not end the server
            status, reply = 500, {"ok": False, "error": "%s: %s" % (type(e).__name__, e)}
        data = (json.dumps(reply) + "\n").encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s %s\n" % (now_iso(), self.client_address[0], fmt % args))
        sys.stderr.flush()


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def __init__(self, addr, context):
        ThreadingHTTPServer.__init__(self, addr, Handler)
        self.context = context

    def get_request(self):
        sock, addr = self.socket.accept()
        # The TLS handshake happens in the request's own thread, on its first read, so a slow
        # client never holds up the accept loop.
        return self.context.wrap_socket(sock, server_side=True,
                                        do_handshake_on_connect=False), addr

    def handle_error(self, request, client_address):
        sys.stderr.write("%s %s connection error: %s\n"
                         % (now_iso(), client_address[0], sys.exc_info()[1]))


def main():
    ap = argparse.ArgumentParser(description="AdminIN's stand-in server for aide.example")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--cert", default=os.path.join(STATE_DIR, "server.crt"))
    ap.add_argument("--key", default=os.path.join(STATE_DIR, "server.key"))
    a = ap.parse_args()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(a.cert, a.key)
    server = Server((a.host, a.port), context)
    sys.stderr.write("%s listening on https://%s:%d\n" % (now_iso(), a.host, a.port))
    sys.stderr.flush()
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
