#!/usr/bin/env python3
"""Sample data for the update server stand-in (serve.py), as launcher 4 (src/Launcher4) reads it.

Makes a small made-up game client and the files launcher 4 fetches under its base URL, with the
real sizes and sha256 of what it wrote:

  OUTDIR/components.json   {"name", "version", "client", "generated", "managed": [...],
                            "components": [{"id", "files": [{"path", "size", "sha256"}]}]}
                           (Release.Parse; paths are client-relative with backslashes)
  OUTDIR/files/<path>      the client files (Config.FileUrl: base + "files/" + path):
                           files/Ragexe-normal.exe and files/Ragexe-largefont.exe are the game
                           stand-in (ClientExe copies one to Ragexe.exe), data.grf, the VC++ DLLs
                           (made-up bytes), data/..., AI/USER_AI/*.lua
  OUTDIR/launcher.json     {"version", "url", "sha256", "bytes", "botPackage": {"url", "sha256", "bytes"}}
                           (SelfUpdate and BotManager)
  OUTDIR/launcher/PelnoVio.Launcher4.exe   the "newer launcher" (--launcher EXE, else the game stand-in)
  OUTDIR/bot/lightbot-pkg.zip              python/python.exe (the bot stand-in) + lightbot.py
  OUTDIR/news.json         {"updated", "link", "items": [{"date", "tag", "title", "text"}]} (News)

File contents and times are fixed, so a re-run gives the same files and ETags; --rev N changes
data/msgstringtable.txt and the release version, to try an update.

  python3 make_sample4.py OUTDIR --base http://127.0.0.1:8080 [--game Ragnarok.exe] [--bot python.exe]
        [--launcher EXE] [--launcher-version 4.0.1] [--grf-mb 1] [--rev 1]
"""
import argparse
import datetime
import os
import shutil
import subprocess
import sys
import tempfile
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
STUBS = os.path.dirname(HERE)
sys.path.insert(0, HERE)
from make_sample import FIXED_TIME, blob, build_game, sha256, text, write_json  # noqa: E402

# ClientInfo.Files: written by the launcher itself, listed as managed.
MANAGED = ["data\\clientinfo.xml", "data\\sclientinfo.xml", "data\\myinfo.xml",
           "data\\sclientinfo.xm", "clientinfo.xml"]

AI_LUA = """-- USER_AI (sample)
require "AI\\\\USER_AI\\\\Const"
function AI(myid)
end
"""

CONST_LUA = """-- USER_AI constants (sample)
MOTION_STAND = 0
MOTION_MOVE = 1
"""

LIGHTBOT = """# lightbot.py (sample): the bot script. In this package python/python.exe is the
# bot stand-in of stubs/bot, which only checks that this file exists.
"""


def build_bot(out_dir):
    """Builds stubs/bot (the bot stand-in) and returns the path to python.exe."""
    subprocess.run(["dotnet", "build", os.path.join(STUBS, "bot", "bot.csproj"), "-c", "Release",
                    "-nologo", "-v", "q", "-o", out_dir],
                   check=True, stdout=sys.stderr)
    return os.path.join(out_dir, "python.exe")


def make_files(files, game, grf_mb, rev):
    """The client tree under OUTDIR/files; returns [(component, path with backslashes)]."""
    def at(rel):
        return os.path.join(files, *rel.split("\\"))

    listing = []
    for rel in ("files\\Ragexe-normal.exe", "files\\Ragexe-largefont.exe"):
        os.makedirs(os.path.dirname(at(rel)), exist_ok=True)
        shutil.copyfile(game, at(rel))
        listing.append(("core", rel))
    blob(at("data.grf"), grf_mb << 20, b"Master of Magic\0")
    blob(at("msvcp140.dll"), 64 * 1024, b"MZ")
    blob(at("vcruntime140.dll"), 32 * 1024, b"MZ")
    listing += [("core", "data.grf"), ("core", "msvcp140.dll"), ("core", "vcruntime140.dll")]
    text(at("data\\msgstringtable.txt"), "".join("msg %d rev %d#\n" % (i, rev) for i in range(200)))
    blob(at("data\\luafiles514\\lua files\\datainfo\\jobname.lub"), 8 * 1024, b"\x1bLua")
    listing += [("data", "data\\msgstringtable.txt"), ("data", "data\\luafiles514\\lua files\\datainfo\\jobname.lub")]
    text(at("AI\\USER_AI\\AI.lua"), AI_LUA)
    text(at("AI\\USER_AI\\Const.lua"), CONST_LUA)
    listing += [("ai", "AI\\USER_AI\\AI.lua"), ("ai", "AI\\USER_AI\\Const.lua")]
    for _, rel in listing:
        os.utime(at(rel), (FIXED_TIME, FIXED_TIME))
    return listing


def make_bot_zip(path, bot_exe):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    stamp = (2026, 1, 1, 0, 0, 0)
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as z:
        with open(bot_exe, "rb") as f:
            z.writestr(zipfile.ZipInfo("python/python.exe", stamp), f.read())
        z.writestr(zipfile.ZipInfo("lightbot.py", stamp), LIGHTBOT)
    os.utime(path, (FIXED_TIME, FIXED_TIME))


def described(path, url):
    return {"url": url, "sha256": sha256(path), "bytes": os.path.getsize(path)}


def main():
    ap = argparse.ArgumentParser(description="sample data for the update server stand-in (launcher 4)")
    ap.add_argument("outdir")
    ap.add_argument("--base", required=True, help="server address, e.g. http://127.0.0.1:8080")
    ap.add_argument("--game", help="built stand-in game exe (default: build stubs/game)")
    ap.add_argument("--bot", help="built bot stand-in python.exe (default: build stubs/bot)")
    ap.add_argument("--launcher", help="exe offered as the newer launcher (default: the game stand-in)")
    ap.add_argument("--launcher-version", default="4.0.1")
    ap.add_argument("--grf-mb", type=int, default=1, help="size of data.grf in MiB")
    ap.add_argument("--rev", type=int, default=1, help="content revision of data/msgstringtable.txt")
    a = ap.parse_args()

    out = os.path.abspath(a.outdir)
    base = a.base.rstrip("/")
    now = datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")
    work = tempfile.mkdtemp(prefix="sample4-")
    try:
        game = a.game or build_game(os.path.join(work, "game"))
        bot = a.bot or build_bot(os.path.join(work, "bot"))
        os.makedirs(out, exist_ok=True)

        files = os.path.join(out, "files")
        shutil.rmtree(files, ignore_errors=True)
        comps = {}
        for comp, rel in make_files(files, game, a.grf_mb, a.rev):
            p = os.path.join(files, *rel.split("\\"))
            comps.setdefault(comp, []).append({"path": rel, "size": os.path.getsize(p), "sha256": sha256(p)})
        write_json(os.path.join(out, "components.json"), {
            "name": "Своя Культура",
            "version": "2026.1.%d" % a.rev,
            "client": "Ragexe 2025-07-16",
            "generated": now,
            "managed": MANAGED,
            "components": [{"id": c, "files": comps[c]} for c in ("core", "data", "ai")],
        })

        zpath = os.path.join(out, "bot", "lightbot-pkg.zip")
        make_bot_zip(zpath, bot)
        lexe = os.path.join(out, "launcher", "PelnoVio.Launcher4.exe")
        os.makedirs(os.path.dirname(lexe), exist_ok=True)
        shutil.copyfile(a.launcher or game, lexe)
        info = {"version": a.launcher_version}
        info.update(described(lexe, base + "/launcher/PelnoVio.Launcher4.exe"))
        info["botPackage"] = described(zpath, base + "/bot/lightbot-pkg.zip")
        write_json(os.path.join(out, "launcher.json"), info)

        write_json(os.path.join(out, "news.json"), {
            "updated": now,
            "link": "https://portal.example/news",
            "items": [
                {"date": "2026-01-15", "tag": "обновление", "title": "Клиент 2026.1.%d" % a.rev,
                 "text": "Обновлены тексты интерфейса и AI питомцев."},
                {"date": "2026-01-10", "tag": "событие", "title": "Зимний фестиваль",
                 "text": "В Пронтере открылась ярмарка до конца месяца."},
            ],
        })
    finally:
        shutil.rmtree(work, ignore_errors=True)
    print(out)


if __name__ == "__main__":
    main()
