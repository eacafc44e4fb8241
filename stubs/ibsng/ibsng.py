#!/usr/bin/env python3
"""Stand-in for the IBSng user panels that MineTor logs in to (pnl.panel.example for Ping Reducer and
pnl2.panel.example for Speed Booster). It is a small HTTP proxy on 127.0.0.1. Point the client's web proxy at it, and
it answers those two hosts' log-in page, connection_log.php and change_pass.php from a JSON file of accounts. The
log-in page and change_pass.php read their fields from a POSTed form, as the panel's forms send them.

    python3 stubs/ibsng/ibsng.py [--port PORT] [--data FILE]

Port 0 picks a free port. The first line that the stand-in prints gives the port it listens on. Changed passwords
are kept in memory, so the data file stays as it is."""
import argparse
import json
import os
import secrets
import threading
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HOSTS = ("pnl.panel.example", "pnl2.panel.example")
BASE = "/IBSng/user/"
COOKIE = "IBS_SESSID"
TIME = "%Y-%m-%d %H:%M:%S"

USER_INFO = """<html><body>
<table class="Form_Main">
<tr>
    <td class="Form_Content_Row_Left_2col_light">Username:</td>
    <td class="Form_Content_Row_Right_2col_light">{username}</td>
</tr>
<tr>
    <td class="Form_Content_Row_Left_2col_light">Locked:</td>
    <td class="Form_Content_Row_Right_2col_light">{locked}</td>
</tr>
<tr>
    <td class="Form_Content_Row_Left_2col_dark">Expiration Date:</td>
    <td class="Form_Content_Row_Right_2col_dark">{expiration}</td>
</tr>
<tr>
    <td class="Form_Content_Row_Left_2col_dark">Current Credit:</td>
    <td class="Form_Content_Row_Right_2col_dark">{credit:.2f} UNITS</td>
</tr>
</table>
</body></html>
"""


class Panel:
    def __init__(self, path):
        with open(path, encoding="utf-8") as f:
            self.accounts = json.load(f)["accounts"]
        self.sessions = {}
        self.lock = threading.Lock()

    def login(self, query):
        username = query.get("normal_username", "")
        account = self.accounts.get(username)
        if account is None:
            return 200, f"<html><body>Error: User with normal username {username} does not exists</body></html>", None
        if query.get("normal_password") != account["password"]:
            return 200, "<html><body>Error: Wrong password</body></html>", None
        session = secrets.token_hex(16)
        with self.lock:
            self.sessions[session] = username
        page = USER_INFO.format(username=username, locked="Yes" if account["locked"] else "No",
                                expiration=account["expiration"] or "---", credit=account["credit"])
        return 200, page, session

    def connection_log(self, account, query):
        start = datetime.strptime(query["login_time_from"], TIME)
        end = datetime.strptime(query["login_time_to"], TIME)
        rows = [c for c in account["connections"] if start <= datetime.strptime(c["login"], TIME) <= end]
        rows.sort(key=lambda c: c["login"], reverse=True)
        lines = ["Row,Bytes IN,Bytes OUT,Duration,Login Time,Logout Time"]
        for number, c in enumerate(rows[:int(query.get("rpp", "10"))], 1):
            lines.append(f"{number},{c['bytes_in']},{c['bytes_out']},{c['duration']},{c['login']},{c['logout']}")
        return 200, "\n".join(lines) + "\n"

    def change_pass(self, account, query):
        new = query.get("new_normal_password1")
        with self.lock:
            if query.get("old_normal_password") != account["password"] or not new \
                    or new != query.get("new_normal_password2"):
                return 200, "<html><body>Error: Password was not changed</body></html>"
            account["password"] = new
        return 200, "<html><body>Changed Successfully</body></html>"


class Handler(BaseHTTPRequestHandler):
    panel = None

    def do_POST(self):
        self.do_GET(self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode("utf-8"))

    def do_GET(self, form=""):
        url = urlsplit(self.path)
        host = url.hostname or self.headers.get("Host", "").split(":")[0]
        if host not in HOSTS:
            return self.reply(502, f"no route to {host}")
        query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        form = {k: v[0] for k, v in parse_qs(form, keep_blank_values=True).items()}
        if url.path == BASE:
            status, body, session = self.panel.login(form)
            return self.reply(status, body, session)
        page = url.path[len(BASE):] if url.path.startswith(BASE) else None
        if page not in ("connection_log.php", "change_pass.php"):
            return self.reply(404, "not found")
        username = self.panel.sessions.get(self.session())
        if username is None:
            return self.reply(403, "<html><body>Please log in</body></html>")
        account = self.panel.accounts[username]
        if page == "connection_log.php":
            self.reply(*self.panel.connection_log(account, query))
        else:
            self.reply(*self.panel.change_pass(account, form))

    def session(self):
        for part in self.headers.get("Cookie", "").split(";"):
            name, _, value = part.strip().partition("=")
            if name == COOKIE:
                return value
        return None

    def reply(self, status, body, session=None):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        if session:
            self.send_header("Set-Cookie", f"{COOKIE}={session}; Path=/")
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description="IBSng user panel stand-in (an HTTP proxy on 127.0.0.1)")
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "accounts.json"))
    args = parser.parse_args()
    Handler.panel = Panel(args.data)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"listening on 127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
