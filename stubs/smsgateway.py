#!/usr/bin/env python3
"""Stand-in SMS gateway for PelraLin (the real SMS provider can't be had here).

It speaks the default WebSMS protocol (QuasaTia.WebSMS, provider "1"): form posts with
USER_NAME, PASSWORD, ACTION=send/read/balance, ORIGINATOR, RECIPIENT, REFERENCE, MESSAGE_TEXT,
REPLYTYPE, REPLYPATH. Answers: send "0" or <error><errorcode/><errormessage/></error>;
read <messages><message><originator/><recipient/><messagetext/><datestamp/></message></messages>;
balance <balance>N</balance>. Each message sent costs one credit and is recorded (stdout and a
JSON-lines log file). A handset's reply is queued with ACTION=queue_reply (ORIGINATOR: the
handset's number, MESSAGE_TEXT, USER_NAME: the account; no password) and handed out on the
account's next read. GET /messages lists the messages sent, as JSON.

    python3 stubs/smsgateway.py [port] [--user NAME:PASSWORD[:CREDIT]]... [--log FILE]

Default: 127.0.0.1:8085, user harbourside:sms-secret with 100 credits (the sample database's),
log /tmp/smsgateway-log.jsonl. Queue a reply:
    curl -d ACTION=queue_reply -d USER_NAME=harbourside -d ORIGINATOR=0412345678 -d MESSAGE_TEXT=Yes \
        http://127.0.0.1:8085/sms
"""
import argparse
import datetime
import json
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs
from xml.sax.saxutils import escape

lock = threading.Lock()
accounts = {}   # name -> {"password", "credit", "replies": [...]}
sent = []
log_file = None


def error(code, text):
    return "<error><errorcode>%d</errorcode><errormessage>%s</errormessage></error>" % (code, escape(text))


def handle(form):
    field = lambda name: form.get(name, [""])[0]
    action = field("ACTION").lower()
    account = accounts.get(field("USER_NAME"))
    if action == "queue_reply":
        if account is None:
            return error(1002, "Unknown user name")
        account["replies"].append({"originator": field("ORIGINATOR"), "recipient": field("RECIPIENT"),
                                   "text": field("MESSAGE_TEXT"),
                                   "date": datetime.datetime.now().strftime("%Y-%m-%dT%H:%M:%S")})
        print("queued reply from %s: %s" % (field("ORIGINATOR"), field("MESSAGE_TEXT")), flush=True)
        return "0"
    if account is None or account["password"] != field("PASSWORD"):
        return error(1002, "Invalid user name or password")
    if action == "send":
        if not field("RECIPIENT").strip():
            return "2 Invalid recipient"
        if account["credit"] <= 0:
            return error(1003, "Insufficient credit")
        account["credit"] -= 1
        record = {"time": datetime.datetime.now().isoformat(timespec="seconds"), "user": field("USER_NAME"),
                  "originator": field("ORIGINATOR"), "recipient": field("RECIPIENT"),
                  "reference": field("REFERENCE"), "text": field("MESSAGE_TEXT"),
                  "replytype": field("REPLYTYPE"), "replypath": field("REPLYPATH")}
        sent.append(record)
        print("sent to %s: %s" % (record["recipient"], record["text"]), flush=True)
        with open(log_file, "a") as f:
            f.write(json.dumps(record) + "\n")
        return "0"
    if action == "read":
        replies, account["replies"] = account["replies"], []
        return "<messages>" + "".join(
            "<message><originator>%s</originator><recipient>%s</recipient><messagetext>%s</messagetext>"
            "<datestamp>%s</datestamp></message>" % (escape(r["originator"]), escape(r["recipient"]),
                                                     escape(r["text"]), r["date"]) for r in replies) + "</messages>"
    if action == "balance":
        return "<balance>%d</balance>" % account["credit"]
    return error(1000, "Unknown action " + action)


class Handler(BaseHTTPRequestHandler):
    def reply(self, body, content_type="text/plain"):
        data = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", content_type + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        form = parse_qs(self.rfile.read(length).decode("utf-8"), keep_blank_values=True)
        with lock:
            self.reply(handle(form))

    def do_GET(self):
        if self.path.startswith("/messages"):
            with lock:
                self.reply(json.dumps(sent, indent=1), "application/json")
        else:
            self.reply("<html><body>SMS gateway stand-in: credit is bought here.</body></html>", "text/html")

    def log_message(self, fmt, *args):
        pass


def main():
    global log_file
    parser = argparse.ArgumentParser(description="Stand-in SMS gateway (default WebSMS protocol)")
    parser.add_argument("port", nargs="?", type=int, default=8085)
    parser.add_argument("--user", action="append", help="NAME:PASSWORD[:CREDIT] (default harbourside:sms-secret:100)")
    parser.add_argument("--log", default="/tmp/smsgateway-log.jsonl", help="JSON-lines record of messages sent")
    args = parser.parse_args()
    log_file = args.log
    for spec in args.user or ["harbourside:sms-secret:100"]:
        parts = spec.split(":")
        accounts[parts[0]] = {"password": parts[1], "credit": int(parts[2]) if len(parts) > 2 else 100, "replies": []}
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("SMS gateway stand-in on http://127.0.0.1:%d/ (log %s)" % (args.port, log_file), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
