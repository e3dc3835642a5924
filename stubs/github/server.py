#!/usr/bin/env python3
"""Stand-in for GitHub, for the launcher on a machine that cannot reach it.

Serves, on 127.0.0.1, what the launcher asks of GitHub's API and pages for its repository:
the latest release (its tag, notes, and the launcher exe as an asset with its sha256 digest),
the dev branch's head commit, the source archives of that tag and of that commit (the tree given,
zipped under one wrapper folder, its CMakeLists version set from the tag), and the launcher exe.
Point the launcher at it with RAC1_GITHUB=http://127.0.0.1:PORT.
"""
import argparse
import hashlib
import io
import json
import os
import re
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REPO = "SybeRel/rac1-native-game"
ASSET = "rac1-launcher.exe"


def source_zip(tree, wrapper, version):
    out = io.BytesIO()
    with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as z:
        for folder, dirs, files in os.walk(tree):
            dirs.sort()
            for name in sorted(files):
                path = os.path.join(folder, name)
                rel = os.path.relpath(path, tree).replace(os.sep, "/")
                with open(path, "rb") as f:
                    data = f.read()
                if rel == "CMakeLists.txt" and version:
                    data = re.sub(rb"(project\(\s*rac1-native\s+VERSION\s+)[0-9.]+",
                                  lambda m: m.group(1) + version.encode(), data)
                info = zipfile.ZipInfo(wrapper + "/" + rel, (2020, 1, 1, 0, 0, 0))
                info.external_attr = (os.stat(path).st_mode & 0o777) << 16
                z.writestr(info, data)
    return out.getvalue()


def handler(args):
    version = re.search(r"\d+\.\d+\.\d+", args.tag)
    version = version.group(0) if version else None

    class Handler(BaseHTTPRequestHandler):
        def send(self, code, body, kind="application/json"):
            if isinstance(body, str):
                body = body.encode("utf-8")
            self.send_response(code)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def do_GET(self):
            base = "http://%s:%d" % self.server.server_address[:2]
            path = self.path.split("?")[0]
            if path == "/repos/%s/releases/latest" % REPO:
                asset = {"name": ASSET,
                         "browser_download_url": "%s/%s/releases/download/%s/%s" % (base, REPO, args.tag, ASSET)}
                if args.launcher:
                    with open(args.launcher, "rb") as f:
                        asset["digest"] = "sha256:" + hashlib.sha256(f.read()).hexdigest()
                release = {"tag_name": args.tag, "name": args.tag, "body": args.notes,
                           "assets": [asset] if args.launcher else []}
                return self.send(200, json.dumps(release, indent=2))
            if path == "/repos/%s/commits/%s" % (REPO, "dev"):
                return self.send(200, json.dumps({"sha": args.dev_sha}, indent=2))
            if path == "/%s/archive/refs/tags/%s.zip" % (REPO, args.tag):
                return self.send(200, source_zip(args.tree, "rac1-native-game-" + args.tag.lstrip("v"), version),
                                 "application/zip")
            if path == "/%s/archive/%s.zip" % (REPO, args.dev_sha):
                return self.send(200, source_zip(args.tree, "rac1-native-game-" + args.dev_sha, version),
                                 "application/zip")
            if args.launcher and path == "/%s/releases/download/%s/%s" % (REPO, args.tag, ASSET):
                with open(args.launcher, "rb") as f:
                    return self.send(200, f.read(), "application/octet-stream")
            self.send(404, json.dumps({"message": "Not Found"}))

        def log_message(self, format, *values):
            pass

    return Handler


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--port", type=int, default=8765)
    p.add_argument("--tag", default="v1.1.0", help="the latest release's tag")
    p.add_argument("--notes", default="", help="the release's notes")
    p.add_argument("--dev-sha", default="0123456789abcdef0123456789abcdef01234567", help="the dev branch's head")
    p.add_argument("--tree", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "game"),
                   help="the game's source tree to serve as the archives")
    p.add_argument("--launcher", help="the launcher exe to serve as the release's asset")
    args = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), handler(args))
    print("GitHub stand-in on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
