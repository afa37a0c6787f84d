#!/usr/bin/env python3
"""Stand-in for the fleet server (the MyServer setting) and the partner admin server (MyAdmin).

Not the real servers: a small JSON-RPC program on 127.0.0.1 answering the calls the service's
replacement clients make (stubs/Geotab.Checkmate, stubs/MyAdminApiLib), computed from a state file.

  python3 fleetserver.py --port PORT --state STATE.json --uploads DIR

POST /apiv1                 fleet server calls   {"method", "params"} -> {"result"} | {"error": {"name", "message"}}
POST /v2/MyAdminApi.ashx    partner admin calls  (same envelope)
POST /control/job           {"database", "job": {"cardIcc", "data"}} or {"database", "cmdJob": {"type", "params"}}
                            queues a job for READ_JOB, which hands it out once; answers {"id"}
GET  /control/messages      every RCS message received so far (also printed)

The state file (JSON, see example-state.json) is read again whenever it changes:
  users:        {name: {password, databases: {db: ["files", "cards"]}, state: active|archived|suspended|lockedOut,
                        callLimit: calls a minute, roles: ["Reseller"], accounts: {accountId: [partner databases]}}}
  databases:    {db: {tachographModule: true|false, fileFormat: 0 TGD | 1 DDD | 2 V1B}}
  files:        {db: [{name, kind: driver|vehicle, date: ISO 8601, data: base64}]}  (feed version = position)
  companyCards: {icc (16 hex digits): {cardNumber, companyName, cardAuthority, address, validity, expiry}}
  sessionLifetime: seconds
Example job: curl -X POST 127.0.0.1:PORT/control/job -d '{"database": "acme", "cmdJob": {"type": "REBOOT"}}'
"""
import argparse, base64, itertools, json, os, threading, time, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

lock = threading.Lock()
state, state_mtime = {}, None
sessions = {}        # fleet session id -> (user, database, created)
admin_sessions = {}  # admin session id -> user
calls = {}           # user -> times of recent calls
queues = {}          # database -> {"jobs": [...], "cmdJobs": [...]}
messages = []        # every RCS message received
ids = itertools.count(1)


class ApiError(Exception):
    def __init__(self, name, message):
        super().__init__(message)
        self.name = name


def load_state():
    """Reads the state file again when it changed; a half-written file keeps the previous state."""
    global state, state_mtime
    st = os.stat(args.state)
    if (st.st_mtime_ns, st.st_size) != state_mtime:
        try:
            with open(args.state) as f:
                state = json.load(f)
            state_mtime = (st.st_mtime_ns, st.st_size)
        except ValueError as e:
            print("STATE not read:", e, flush=True)


def parse_date(text):
    d = datetime.fromisoformat(text.replace("Z", "+00:00"))
    return d if d.tzinfo else d.replace(tzinfo=timezone.utc)


def user_databases(user):
    """The user's own databases with their clearances; a reseller also reaches its partners' databases."""
    dbs = dict(user.get("databases", {}))
    for names in user.get("accounts", {}).values():
        for name in names:
            dbs.setdefault(name.lower(), ["files", "cards"])
    return dbs


def check_user_state(user):
    errors = {"archived": "UserArchivedException", "suspended": "UserSuspendedException",
              "lockedOut": "UserLockedOutException"}
    if user.get("state", "active") in errors:
        raise ApiError(errors[user["state"]], "user is " + user["state"])


def count_call(name, user):
    now = time.time()
    recent = [t for t in calls.get(name, []) if now - t < 60] + [now]
    calls[name] = recent
    if "callLimit" in user and len(recent) > user["callLimit"]:
        raise ApiError("OverLimitException", "more than %d calls a minute" % user["callLimit"])


def authenticate(p):
    user = state["users"].get(p["userName"])
    if user is None or user["password"] != p["password"]:
        raise ApiError("InvalidUserException", "wrong user or password")
    count_call(p["userName"], user)
    check_user_state(user)
    if p["database"] not in user_databases(user):
        raise ApiError("InvalidUserException", "no access to database " + p["database"])
    sid = uuid.uuid4().hex
    sessions[sid] = (p["userName"], p["database"], time.time())
    return {"sessionId": sid, "userName": p["userName"], "database": p["database"]}


def session(p, needs):
    """Checks the credentials of a call; needs lists the clearances the call requires."""
    c = p.get("credentials") or {}
    name, db, created = sessions.get(c.get("sessionId") or "", (None, None, 0))
    user = state["users"].get(name)
    if user is None or db != c.get("database") or time.time() - created > state.get("sessionLifetime", 86400):
        raise ApiError("InvalidSessionException", "session expired or unknown")
    count_call(name, user)
    check_user_state(user)
    if not state.get("databases", {}).get(db, {}).get("tachographModule", True):
        raise ApiError("TachographModuleInactiveException", "tachograph module is off for " + db)
    missing = [n for n in needs if n not in user_databases(user).get(db, [])]
    if missing == ["files"]:
        raise ApiError("NoFilesClearanceException", "missing the files clearance")
    if missing == ["cards"]:
        raise ApiError("NoCardsClearanceException", "missing the cards clearance")
    if missing:
        raise ApiError("NoClearanceException", "missing the files and cards clearances")
    return name, db


def offered_files(db):
    """The database's files from the state; the version is the position in the list."""
    out = []
    for version, f in enumerate(state.get("files", {}).get(db, []), 1):
        out.append({"id": "f%d" % version, "version": version, "uploadDateTime": f["date"], "kind": f["kind"],
                    "fileName": f["name"], "fileNameTgd": f["name"] + ".TGD", "fileNameDdd": f["name"] + ".DDD",
                    "fileNameV1B": f["name"] + ".V1B", "binary": f["data"]})
    return out


def is_tacho_file(data):
    # A vehicle unit download starts with a 0x76 tag (0x76 0x01..0x3F); a card download with EF ICC (0x00 0x02).
    return len(data) > 2 and ((data[0] == 0x76 and 0 < data[1] < 0x40) or data[:2] == b"\x00\x02")


def rcs_message(user, db, m):
    entry = {"database": db, "user": user, "type": m["type"], "meta": m.get("meta"), "payload": m.get("payload"),
             "time": datetime.now(timezone.utc).isoformat()}
    messages.append(entry)
    print("RCS", json.dumps(entry), flush=True)
    if m["type"] == "READ_JOB":
        q = queues.pop(db, {"jobs": [], "cmdJobs": []})
        dtco = (m.get("meta") or {}).get("dtcoId", "")
        return {"jobs": q["jobs"], "cmdJobs": [dict(j, dtcoRcsId=dtco) for j in q["cmdJobs"]]}
    return True


def fleet(method, p):
    if method == "Authenticate":
        return authenticate(p)
    if method == "CheckClearances":
        session(p, ["files", "cards"])
        return {"files": True, "cards": True}
    if method == "GetDtcoCompanySettings":
        _, db = session(p, ["files"])
        return {"tachographFileFormat": state.get("databases", {}).get(db, {}).get("fileFormat", 0)}
    if method == "GetTachographFiles":
        _, db = session(p, ["files"])
        files = offered_files(db)
        if p.get("fromVersion") is not None:
            new = [f for f in files if f["version"] > p["fromVersion"]]
        else:
            new = [f for f in files if parse_date(f["uploadDateTime"]) > parse_date(p["fromDate"])]
        return {"data": new, "toVersion": files[-1]["version"] if files else 0}
    if method == "UploadTachographFile":
        user, db = session(p, ["files"])
        data = base64.b64decode(p["binary"])
        if not is_tacho_file(data):
            raise ApiError("InvalidTachographFileException", p["fileName"] + " is not a tachograph file")
        folder = os.path.join(args.uploads, db)
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, os.path.basename(p["fileName"])), "wb") as f:
            f.write(data)
        print("UPLOAD", db, user, p["fileName"], len(data), flush=True)
        return {"id": "u%d" % next(ids)}
    if method == "SendRcsMessage":
        user, db = session(p, ["cards"])
        return rcs_message(user, db, p["message"])
    if method == "SendRcsMessages":
        user, db = session(p, ["cards"])
        return [rcs_message(user, db, m) for m in p["messages"]]
    if method == "GetCompanyCard":
        session(p, ["cards"])
        card = state.get("companyCards", {}).get(p["icc"])
        return dict(card, icc=p["icc"]) if card else None
    raise ApiError("MissingMethodException", "unknown method " + method)


def admin(method, p):
    if method == "Authenticate":
        user = state["users"].get(p.get("username"))
        if user is None or user["password"] != p.get("password"):
            raise ApiError("UserAuthenticationException", "wrong user or password")
        sid = uuid.uuid4().hex
        admin_sessions[sid] = p["username"]
        return {"userId": p["username"], "sessionId": sid, "roles": [{"name": r} for r in user.get("roles", [])],
                "accounts": [{"accountId": a} for a in user.get("accounts", {})]}
    if method == "GetOwnDatabases":
        name = admin_sessions.get(p.get("sessionId"))
        if name is None or name != p.get("apiKey"):
            raise ApiError("InvalidSessionException", "session expired or unknown")
        accounts = state["users"][name].get("accounts", {})
        if p.get("forAccount") not in accounts:
            raise ApiError("ArgumentException", "no account " + str(p.get("forAccount")))
        return accounts[p["forAccount"]]
    raise ApiError("MissingMethodException", "unknown method " + method)


class Handler(BaseHTTPRequestHandler):
    def answer(self, obj, code=200):
        body = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")  # HttpClient would otherwise reuse the closed connection
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path.startswith("/control/messages"):
            with lock:
                self.answer(messages)
        else:
            self.answer({"error": "not found"}, 404)

    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        with lock:
            load_state()
            if self.path == "/control/job":
                q = queues.setdefault(request["database"], {"jobs": [], "cmdJobs": []})
                if "cmdJob" in request:
                    job = dict({"id": "c%d" % next(ids), "completed": False, "params": None}, **request["cmdJob"])
                    q["cmdJobs"].append(job)
                else:
                    job = dict({"id": "j%d" % next(ids)}, **request["job"])
                    q["jobs"].append(job)
                print("QUEUED", request["database"], json.dumps(job), flush=True)
                return self.answer({"id": job["id"]})
            handler = admin if self.path.endswith("MyAdminApi.ashx") else fleet if self.path == "/apiv1" else None
            if handler is None:
                return self.answer({"error": "not found"}, 404)
            try:
                self.answer({"result": handler(request.get("method"), request.get("params") or {})})
            except ApiError as e:
                print("ERROR", request.get("method"), e.name, e, flush=True)
                self.answer({"error": {"name": e.name, "message": str(e)}})
            except Exception as e:  # a malformed request or state: still a named error
                print("ERROR", request.get("method"), type(e).__name__, e, flush=True)
                self.answer({"error": {"name": type(e).__name__, "message": str(e)}})

    def log_message(self, *a):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="stand-in fleet server and partner admin server")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--state", required=True)
    parser.add_argument("--uploads", required=True)
    args = parser.parse_args()
    load_state()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("fleetserver listening on 127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()
