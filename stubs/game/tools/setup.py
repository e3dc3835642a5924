#!/usr/bin/env python3
"""Stand-in for the game's own setup (its tools/setup.py), in plain form.

It does what the launcher asks of the real setup on its input: judges disc images by the product
code in them, checks and records the one used, "builds" the game (build/rac1-native.exe, a
stand-in game script from src/), updates the tree from the GitHub address, makes movie subtitle
files, and removes data discs. It prints the setup's @step and @progress marks and ERROR lines.
"""
import argparse
import json
import os
import re
import shutil
import sys
import tempfile
import time
import urllib.request
import zipfile

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
REPO = "SybeRel/rac1-native-game"
EXE = os.path.join(ROOT, "build", "rac1-native.exe")
UNFINISHED = os.path.join(ROOT, "build", "setup-unfinished")
ISO_DIR = os.path.join(ROOT, "assets", "iso")
DATA_DIR = os.path.join(ROOT, "assets", "data-discs")
SUBTITLES = os.path.join(ROOT, "assets", "movie-subtitles")
LANGUAGES = ["en", "fr", "de", "es", "it"]
MOVIES = ["intro", "veldin", "novalis", "ending"]
DISCS = {
    "SCUS-97199": ("game", "the game's disc (North America, SCUS-97199)", "the game's disc"),
    "SCES-50916": ("game", "the game's disc (Europe, SCES-50916)", "the game's disc"),
    "SCPS-15037": ("data", "the game's disc (Japan, SCPS-15037)", "adds its Japanese voices"),
}


def error(text, *more):
    print("ERROR  " + text)
    for line in more:
        print("         " + line)
    return 1


def product_code(path):
    """The product code that the image's SYSTEM.CNF names, e.g. SCUS-97199."""
    pattern = re.compile(rb"cdrom0:\\?\\?([A-Z]{4})_(\d{3})\.(\d{2})")
    with open(path, "rb") as f:
        tail = b""
        for _ in range(64):                      # the first 64 MiB hold the file system's start
            block = f.read(1 << 20)
            if not block:
                break
            m = pattern.search(tail + block)
            if m:
                return "%s-%s%s" % (m.group(1).decode(), m.group(2).decode(), m.group(3).decode())
            tail = block[-64:]
    return None


def judge(path):
    """(role, what, why, code) for one disc image."""
    if not os.path.isfile(path):
        return ("unused", os.path.basename(path), "the file is not there", None)
    code = product_code(path)
    if code in DISCS:
        role, what, why = DISCS[code]
        return (role, what, why, code)
    return ("unused", os.path.basename(path), "not a disc of the game" + (" (%s)" % code if code else ""), code)


def recorded_iso():
    try:
        with open(os.path.join(ISO_DIR, "disc-path.txt"), encoding="utf-8") as f:
            first = f.readline().strip()
            return first if first and os.path.isfile(first) else None
    except OSError:
        return None


def candidates(iso):
    paths = [iso] if iso else []
    paths.append(recorded_iso())
    if os.path.isdir(ISO_DIR):
        paths += [os.path.join(ISO_DIR, n) for n in sorted(os.listdir(ISO_DIR)) if n.lower().endswith(".iso")]
    try:
        with open(os.path.join(ISO_DIR, "more-discs.txt"), encoding="utf-8") as f:
            paths += [l.strip() for l in f if l.strip() and not l.startswith("#")]
    except OSError:
        pass
    seen, out = set(), []
    for p in paths:
        if p and os.path.abspath(p) not in seen:
            seen.add(os.path.abspath(p))
            out.append(os.path.abspath(p))
    return out


def discs(iso):
    lines, game, data = [], None, set()
    for path in candidates(iso):
        role, what, why, code = judge(path)
        if role == "game" and game is not None:
            role, why = "unused", "the game uses " + game
        if role == "game":
            game = path
        if role == "data":
            data.add(code)
        lines.append((role, path, what, why))
    if os.path.isdir(DATA_DIR):                  # data discs set up before, whose image is gone
        for code in sorted(os.listdir(DATA_DIR)):
            if code not in data and code in DISCS:
                lines.append(("data", "", DISCS[code][1], DISCS[code][2]))
    for line in lines:
        print("\t".join(line))
    return 0


def remove_data_disc(key):
    code = key
    if os.path.isfile(key):
        code = judge(key)[3] or key
    if DISCS.get(code, ("",))[0] == "game":
        return error("%s is a game disc: only a data disc can be removed." % code)
    folder = os.path.join(DATA_DIR, os.path.basename(code))
    if not os.path.isdir(folder):
        return error("No data disc %s is set up." % code)
    shutil.rmtree(folder)
    print("Removed the data disc " + code)
    return 0


def check():
    if not os.path.isfile(EXE):
        print("The game is not built yet (build/rac1-native.exe is missing).")
        return 10
    if os.path.exists(UNFINISHED):
        print("The last setup did not finish.")
        return 10
    return 0


def api(url):
    request = urllib.request.Request(url, headers={"User-Agent": "rac1-native-setup"})
    with urllib.request.urlopen(request, timeout=30) as response:
        return response.read()


def update(channel):
    """Lays the channel's newest tree over this folder, as the launcher's Install.Unpack does."""
    address = os.environ.get("RAC1_GITHUB") or ""
    api_base = (address.rstrip("/") or "https://api.github.com") + "/repos/" + REPO
    page = (address.rstrip("/") or "https://github.com") + "/" + REPO
    if channel == "development":
        sha = json.loads(api(api_base + "/commits/dev"))["sha"]
        url, lines = page + "/archive/%s.zip" % sha, ["describe " + sha[:7], "commit " + sha, "branch dev"]
    else:
        tag = json.loads(api(api_base + "/releases/latest"))["tag_name"]
        url, lines = page + "/archive/refs/tags/%s.zip" % tag, ["describe " + tag, "commit ", "branch "]
    print("Downloading " + url)
    with tempfile.TemporaryFile() as archive:
        archive.write(api(url))
        with zipfile.ZipFile(archive) as z:
            count = 0
            for entry in z.infolist():
                rel = entry.filename.partition("/")[2]
                if not rel or rel.endswith("/") or rel.split("/")[0] in (".git", ".toolchain", "assets", "build"):
                    continue
                target = os.path.join(ROOT, *rel.split("/"))
                os.makedirs(os.path.dirname(target), exist_ok=True)
                with open(target, "wb") as out:
                    out.write(z.read(entry))
                count += 1
    os.makedirs(os.path.join(ROOT, "assets"), exist_ok=True)
    with open(os.path.join(ROOT, "assets", "update-version.txt"), "w", encoding="ascii", newline="\n") as f:
        f.write("\n".join(lines) + "\n")
    print("Updated %d files to %s" % (count, lines[0][len("describe "):]))


def make_subtitles(choice):
    languages = LANGUAGES if choice == "all" else [c for c in choice.split(",") if c in LANGUAGES]
    os.makedirs(SUBTITLES, exist_ok=True)
    made = 0
    for movie in MOVIES:
        for language in languages:
            path = os.path.join(SUBTITLES, "%s.%s.srt" % (movie, language))
            if os.path.exists(path):
                continue                          # files already there, edited or not, stay
            with open(path, "w", encoding="utf-8") as f:
                f.write("1\n00:00:00,500 --> 00:00:04,000\n[%s, %s]\n" % (movie, language))
            made += 1
    print("Made %d movie subtitle files in %s" % (made, ", ".join(languages)))


def setup(args):
    if args.update:
        update(args.channel)
    iso = args.iso or recorded_iso() or next((p for p in candidates(None) if judge(p)[0] == "game"), None)
    if not iso:
        return error("No disc image: choose your disc image of the game (.iso).")
    steps = 4 + (1 if args.movie_subtitles else 0)
    print("@step 1 %d Checking the disc image" % steps)
    role, what, why, code = judge(iso)
    if role != "game":
        return error("%s is not the game's disc: %s." % (iso, why),
                     "The setup needs the North American (SCUS-97199) or the European (SCES-50916) disc.")
    os.makedirs(ISO_DIR, exist_ok=True)
    with open(os.path.join(ISO_DIR, "disc-path.txt"), "w", encoding="utf-8") as f:
        f.write(iso + "\n")
    print("Disc: " + what)
    os.makedirs(os.path.dirname(EXE), exist_ok=True)
    if args.force and os.path.exists(EXE):
        os.remove(EXE)
        print("Starting again from scratch (--force)")
    open(UNFINISHED, "w").close()
    for i, name in enumerate(["Extracting the game's data", "Generating the code", "Building the game"], 2):
        print("@step %d %d %s" % (i, steps, name))
        for percent in range(0, 101, 25):
            print("@progress %d" % percent)
            time.sleep(0.1)
    print("Building with %s jobs" % (args.jobs or os.cpu_count()))
    with open(os.path.join(ROOT, "src", "rac1-native.sh"), "rb") as source, open(EXE, "wb") as exe:
        exe.write(source.read())
    os.chmod(EXE, 0o755)
    for data in candidates(iso):
        role, _, _, code = judge(data)
        if role != "data":
            continue
        folder = os.path.join(DATA_DIR, code)
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, "source.txt"), "w", encoding="utf-8") as f:
            f.write(data + "\n")
    if args.movie_subtitles:
        print("@step %d %d Making the movie subtitles" % (steps, steps))
        make_subtitles(args.movie_subtitles)
    os.remove(UNFINISHED)
    print("The game is built: " + EXE)
    return 0


def main():
    p = argparse.ArgumentParser(description="The game's setup (stand-in).")
    p.add_argument("--check", action="store_true")
    p.add_argument("--discs", action="store_true")
    p.add_argument("--remove-data-disc", metavar="KEY")
    p.add_argument("--no-play", action="store_true")
    p.add_argument("--iso")
    p.add_argument("-j", "--jobs", type=int)
    p.add_argument("--force", action="store_true")
    p.add_argument("--update", action="store_true")
    p.add_argument("--channel", choices=["stable", "development"], default="stable")
    p.add_argument("--movie-subtitles", metavar="LANGS")
    p.add_argument("--no-movie-subtitles", action="store_true")
    args = p.parse_args()
    if args.check:
        return check()
    if args.discs:
        return discs(args.iso)
    if args.remove_data_disc:
        return remove_data_disc(args.remove_data_disc)
    return setup(args)


if __name__ == "__main__":
    sys.exit(main())
