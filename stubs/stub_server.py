#!/usr/bin/env python3
"""Stand-ins for the outside servers StoreMonitor talks to, on loopback only.

- The vendor's API and licence server (every path under /api/): a licence and sign-in server, so this
  stand-in ALWAYS refuses (401 for sign-in/licence calls, 403 for the rest) with a JSON "message".
Point the program at it with STOREMONITOR_API_BASE_URL=http://127.0.0.1:PORT/ (see README.md).
- The update server (GET /storemonitor/release.json): serves the release information JSON file given with
  --release-file ({"version": "1.2.0", "releaseId": "...", "downloadUrl": "..."}). Point the update check at
  it with STOREMONITOR_UPDATE_URL=http://127.0.0.1:PORT/storemonitor/release.json.
- The Telegram Bot API (POST /bot<TOKEN>/sendMessage and /bot<TOKEN>/sendPhoto): a small working replacement
  that accepts the token given with --telegram-token and the chat id given with --telegram-chat-id, keeps each
  message's text and each photo (PNG, with its caption) in the folder given with --telegram-dir, and answers as
  the Bot API does. Point TelegramNotifier at it with STOREMONITOR_TELEGRAM_API_BASE_URL=http://127.0.0.1:PORT.
"""
import argparse
import email.parser
import email.policy
import itertools
import json
import os
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ARGS = None


def send_json(handler, status, payload):
    body = json.dumps(payload, ensure_ascii=False).encode("utf-8")
    handler.send_response(status)
    handler.send_header("Content-Type", "application/json; charset=utf-8")
    handler.send_header("Content-Length", str(len(body)))
    handler.end_headers()
    handler.wfile.write(body)


def refuse_licence_call(handler):
    """The licence server's stand-in: refuses every call, whatever it carries."""
    length = int(handler.headers.get("Content-Length") or 0)
    if length:
        handler.rfile.read(length)
    path = handler.path.lower()
    sign_in = any(word in path for word in ("login", "connect", "activate", "license", "licence", "heartbeat", "status"))
    status = 401 if sign_in else 403
    send_json(handler, status, {"status": "refused", "message": "라이선스 서버 대체물: 이 요청은 거부되었습니다."})


def serve_release_info(handler):
    """The update server's stand-in: answers with the release information file it was given."""
    if not ARGS.release_file:
        return send_json(handler, 404, {"message": "no release file given (--release-file)"})
    with open(ARGS.release_file, encoding="utf-8") as release_file:
        send_json(handler, 200, json.load(release_file))


# --- Telegram Bot API replacement: sendMessage / sendPhoto, kept in --telegram-dir -------------------------
TELEGRAM_COUNTER = itertools.count(1)
TELEGRAM_LOCK = threading.Lock()


def read_telegram_form(handler):
    """Reads a form-urlencoded or multipart body into ({field: text}, {field: (filename, bytes)})."""
    body = handler.rfile.read(int(handler.headers.get("Content-Length") or 0))
    content_type = handler.headers.get("Content-Type", "")
    if content_type.startswith("multipart/form-data"):
        message = email.parser.BytesParser(policy=email.policy.default).parsebytes(
            b"Content-Type: " + content_type.encode("latin-1") + b"\r\n\r\n" + body)
        fields, files = {}, {}
        for part in message.iter_parts():
            name = part.get_param("name", header="content-disposition")
            payload = part.get_payload(decode=True) or b""
            if part.get_filename():
                files[name] = (part.get_filename(), payload)
            else:
                fields[name] = payload.decode(part.get_content_charset() or "utf-8")
        return fields, files
    return {key: values[0] for key, values in urllib.parse.parse_qs(body.decode("utf-8"), keep_blank_values=True).items()}, {}


def handle_telegram_call(handler, token, method):
    """Checks the token and chat id like the Bot API, keeps the text or PNG and answers {"ok": ...}."""
    fields, files = read_telegram_form(handler)
    if token != ARGS.telegram_token:
        return send_json(handler, 401, {"ok": False, "error_code": 401, "description": "Unauthorized"})
    if method not in ("sendMessage", "sendPhoto"):
        return send_json(handler, 404, {"ok": False, "error_code": 404, "description": "Not Found"})
    chat_id = fields.get("chat_id", "").strip()
    if chat_id != ARGS.telegram_chat_id:
        return send_json(handler, 400, {"ok": False, "error_code": 400, "description": "Bad Request: chat not found"})
    with TELEGRAM_LOCK:
        message_id = next(TELEGRAM_COUNTER)
    os.makedirs(ARGS.telegram_dir, exist_ok=True)
    stem = os.path.join(ARGS.telegram_dir, f"{message_id:04d}-{method}")
    chat = {"id": int(chat_id) if chat_id.lstrip("-").isdigit() else chat_id, "type": "private"}
    result = {"message_id": message_id, "date": int(time.time()), "chat": chat}
    if method == "sendMessage":
        text = fields.get("text", "")
        if not text:
            return send_json(handler, 400, {"ok": False, "error_code": 400, "description": "Bad Request: message text is empty"})
        with open(stem + ".txt", "w", encoding="utf-8") as text_file:
            text_file.write(text)
        result["text"] = text
    else:
        photo = files.get("photo")
        if not photo or not photo[1].startswith(b"\x89PNG"):
            return send_json(handler, 400, {"ok": False, "error_code": 400, "description": "Bad Request: there is no photo in the request"})
        with open(stem + ".png", "wb") as photo_file:
            photo_file.write(photo[1])
        with open(stem + ".caption.txt", "w", encoding="utf-8") as caption_file:
            caption_file.write(fields.get("caption", ""))
        result["photo"] = [{"file_id": f"stub-photo-{message_id}", "file_size": len(photo[1])}]
        result["caption"] = fields.get("caption", "")
    send_json(handler, 200, {"ok": True, "result": result})


class Handler(BaseHTTPRequestHandler):
    def route(self):
        if self.path.split("?")[0] == "/storemonitor/release.json":
            return serve_release_info(self)
        if self.path.startswith("/api/"):
            return refuse_licence_call(self)
        if self.command == "POST" and self.path.startswith("/bot") and self.path.count("/") == 2:
            token, method = self.path[4:].split("?")[0].split("/")
            return handle_telegram_call(self, token, method)
        send_json(self, 404, {"message": "not found"})

    do_GET = do_POST = do_PUT = do_DELETE = do_PATCH = route

    def log_message(self, fmt, *args):
        print("[stub] " + fmt % args, flush=True)


def main():
    global ARGS
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=18080)
    parser.add_argument("--release-file", help="release information JSON served to the update check")
    parser.add_argument("--telegram-token", default="123456:stub-token", help="bot token the Bot API replacement accepts")
    parser.add_argument("--telegram-chat-id", default="1001", help="chat id the Bot API replacement accepts")
    parser.add_argument("--telegram-dir", default="telegram-sent", help="folder that keeps the sent texts and photos")
    ARGS = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    print(f"stub server on http://127.0.0.1:{ARGS.port}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
