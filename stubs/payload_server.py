#!/usr/bin/env python3
"""Stand-in for the game's payload server, which cannot be had here.

  make SAMPLE_DIR OUT_DIR   packs each top folder of SAMPLE_DIR (client, launcher) into one zip
                            chunk, writes OUT_DIR/manifest.json in the format that
                            PayloadManifest.ParsePinned reads and prints the manifest's SHA-256
                            (build the setup with -p:PinnedManifestSha256=<that value>).
  serve OUT_DIR PORT [--cut-once BYTES]
                            serves OUT_DIR on 127.0.0.1:PORT with Range requests (206 and
                            Content-Range), as the setup's downloader resumes with them.
                            --cut-once drops the first full download of each chunk after BYTES
                            bytes, so the resume can be seen in the log.
Only Python's standard library is used.
"""
import hashlib
import http.server
import json
import os
import re
import sys
import zipfile

TARGETS = ["client", "launcher"]
LAUNCHER = "tPoseidon.exe"
ICON = "trickster.ico"
FIXED_TIME = (2026, 1, 1, 0, 0, 0)  # fixed entry times keep the chunk and manifest hashes stable


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def make(sample_dir, out_dir):
    os.makedirs(out_dir, exist_ok=True)
    chunks, files = [], []
    for target in TARGETS:
        name = target + ".zip"
        source = os.path.join(sample_dir, target)
        paths = sorted(os.path.relpath(os.path.join(d, f), source).replace(os.sep, "/")
                       for d, _, names in os.walk(source) for f in names)
        with zipfile.ZipFile(os.path.join(out_dir, name), "w", zipfile.ZIP_DEFLATED) as archive:
            for rel in paths:
                with open(os.path.join(source, rel), "rb") as f:
                    data = f.read()
                entry = zipfile.ZipInfo(rel, FIXED_TIME)
                entry.external_attr = 0o100644 << 16
                entry.compress_type = zipfile.ZIP_DEFLATED
                archive.writestr(entry, data)
                files.append({"path": rel, "size": len(data), "sha256": sha256(data),
                              "chunk": name, "target": target})
        with open(os.path.join(out_dir, name), "rb") as f:
            data = f.read()
        chunks.append({"name": name, "size": len(data), "sha256": sha256(data), "target": target})
    manifest = {"launcherExecutable": LAUNCHER, "clientIcon": ICON, "chunks": chunks, "files": files}
    raw = json.dumps(manifest, indent=2).encode("utf-8")
    with open(os.path.join(out_dir, "manifest.json"), "wb") as f:
        f.write(raw)
    print(sha256(raw))


def serve(out_dir, port, cut_once):
    cut_done = set()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            path = os.path.join(out_dir, os.path.basename(self.path.split("?")[0]))
            if not os.path.isfile(path):
                self.send_error(404)
                return
            with open(path, "rb") as f:
                data = f.read()
            header = self.headers.get("Range")
            match = re.fullmatch(r"bytes=(\d+)-(\d*)", header or "")
            if header:
                self.log_message("Range request %s for %s", header, self.path)
            if match and int(match.group(1)) < len(data):
                start = int(match.group(1))
                end = min(int(match.group(2)), len(data) - 1) if match.group(2) else len(data) - 1
                body = data[start:end + 1]
                self.send_response(206)
                self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, len(data)))
            elif match:
                self.send_response(416)
                self.send_header("Content-Range", "bytes */%d" % len(data))
                self.send_header("Content-Length", "0")
                self.end_headers()
                return
            else:
                body = data
                self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            if cut_once and not header and path.endswith(".zip") and path not in cut_done and len(body) > cut_once:
                cut_done.add(path)
                self.wfile.write(body[:cut_once])
                self.wfile.flush()
                self.log_message("cut %s after %d bytes", self.path, cut_once)
                self.close_connection = True
                return
            self.wfile.write(body)

    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("serving %s on http://127.0.0.1:%d/" % (out_dir, port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    args = sys.argv[1:]
    if len(args) == 3 and args[0] == "make":
        make(args[1], args[2])
    elif len(args) in (3, 5) and args[0] == "serve":
        serve(args[1], int(args[2]), int(args[4]) if len(args) == 5 and args[3] == "--cut-once" else 0)
    else:
        sys.exit(__doc__)
