#!/usr/bin/env python3
# A stand-in for the OpenAI web service, for the CHAT, CHATBOT, CODE and DRAW statements (which reach
# it through the OpenAI 1.11.0 client, pointed here by OPENAI_API_URL_FORMAT). It replaces
# api.openai.com on this machine only, and works out every reply from the request:
#   POST /v1/chat/completions   a reply naming how many messages came and echoing the last user
#                               message; for a CODE request (a system message from
#                               Assets/CodeGenerationRules.txt names Liquid BASIC) a numbered BASIC
#                               program printing the prompt's words, one PRINT line each.
#   POST /v1/images/generations a PNG of the requested size in one colour hashed from the prompt,
#                               as b64_json (or a data URL when response_format is "url").
# Usage: python3 stubs/openai_server.py PORT   (binds 127.0.0.1:PORT; python3 standard library only)
import base64
import hashlib
import json
import struct
import sys
import time
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def text_of(content):
    # The client sends a message's content as a string, or as a list of parts for images.
    if isinstance(content, list):
        return " ".join(part.get("text", "") for part in content if isinstance(part, dict))
    return content or ""


def chat_reply(messages):
    system = " ".join(text_of(m.get("content")) for m in messages if m.get("role") == "system")
    users = [text_of(m.get("content")) for m in messages if m.get("role") == "user"]
    last = users[-1] if users else ""
    if "Liquid BASIC" in system:
        words = [w.replace('"', "'") for w in last.split()]
        lines = ['%d PRINT "%s"' % (10 * (i + 1), w) for i, w in enumerate(words)]
        lines.append("%d END" % (10 * (len(words) + 1)))
        return "\n".join(lines)
    return "%d messages; you said: %s" % (len(messages), last)


def png(width, height, rgb):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xffffffff)
    row = b"\x00" + bytes(rgb) * width
    return (b"\x89PNG\r\n\x1a\n"
            + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(row * height))
            + chunk(b"IEND", b""))


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        now = int(time.time())
        if self.path == "/v1/chat/completions":
            content = chat_reply(request.get("messages", []))
            reply = {"id": "chatcmpl-%d" % now, "object": "chat.completion", "created": now,
                     "model": request.get("model", ""),
                     "choices": [{"index": 0, "message": {"role": "assistant", "content": content},
                                  "finish_reason": "stop"}],
                     "usage": {"prompt_tokens": 0, "completion_tokens": 0, "total_tokens": 0}}
        elif self.path == "/v1/images/generations":
            prompt = request.get("prompt", "")
            width, height = (int(n) for n in request.get("size", "1024x1024").split("x"))
            data = png(width, height, hashlib.sha256(prompt.encode()).digest()[:3])
            encoded = base64.b64encode(data).decode()
            item = {"revised_prompt": prompt}
            if request.get("response_format") == "url":
                item["url"] = "data:image/png;base64," + encoded
            else:
                item["b64_json"] = encoded
            reply = {"created": now, "data": [item]}
        else:
            self.send_error(404)
            return
        body = json.dumps(reply).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.send_header("openai-organization", "stand-in")
        self.send_header("openai-processing-ms", "0")
        self.send_header("openai-version", "2020-10-01")
        self.send_header("x-request-id", "req-%d" % now)
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
