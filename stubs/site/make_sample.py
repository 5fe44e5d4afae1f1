#!/usr/bin/env python3
"""Sample data for the game site stand-in (serve.py), as the launcher (src/Launcher) reads it.

Makes a small made-up game client (the stand-in Ragnarok.exe, data.grf, rdata.grf, prerenewal.grf,
the dgVoodoo files DDraw.dll / D3DImm.dll / dgVoodoo.conf, data/, savedata/), packs it with
Debian's 7z into pelnovio-client.7z, adds components and a newer launcher entry, and writes the
files Remote.cs parses, with the real sizes and sha256:

  OUTDIR/download.json              {"updated", "files": [{"name", "href", "bytes", "sha256"}]}
  OUTDIR/pelnovio-client.7z
  OUTDIR/launcher/manifest.json     {"launcher": {...}, "notes", "files": [{"name", "bytes"}],
                                     "components": [{"name", "target", "bytes", "sha256", "href", "repair"}]}
  OUTDIR/launcher/PelnoVio.Launcher.exe   the "newer launcher" (--launcher EXE, else the game stand-in)
  OUTDIR/components/<name>          component files
  OUTDIR/status.json                {"status", "login", "char", "map", "players_online", "updated"}

Hrefs are absolute (the launcher downloads them as given): --base + "/" + path.
File contents and times are fixed, so a re-run gives the same archive; --component-rev N changes
only ru.grf (and its manifest entry), to try a component update.

  python3 make_sample.py OUTDIR --base http://127.0.0.1:8080 [--game Ragnarok.exe]
        [--launcher EXE] [--launcher-version 3.1.0] [--grf-mb 4] [--component-rev 1]
"""
import argparse
import datetime
import hashlib
import json
import os
import random
import shutil
import subprocess
import sys
import tempfile

HERE = os.path.dirname(os.path.abspath(__file__))
STUBS = os.path.dirname(HERE)
FIXED_TIME = 1767225600  # 2026-01-01 00:00:00 UTC


def sha256(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            h.update(block)
    return h.hexdigest()


def entry(path, base, rel):
    """name/href/bytes/sha256 of one served file."""
    return {"name": os.path.basename(path), "href": base.rstrip("/") + "/" + rel,
            "bytes": os.path.getsize(path), "sha256": sha256(path)}


def write_json(path, obj):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8") as f:
        json.dump(obj, f, ensure_ascii=False, indent=2)
        f.write("\n")


def build_game(out_dir):
    """Builds stubs/game (the game stand-in) and returns the path to Ragnarok.exe."""
    subprocess.run(["dotnet", "build", os.path.join(STUBS, "game", "game.csproj"), "-c", "Release",
                    "-nologo", "-v", "q", "-o", out_dir],
                   check=True, stdout=sys.stderr)
    return os.path.join(out_dir, "Ragnarok.exe")


def blob(path, size, head=b""):
    """Fixed pseudo-random content, the same on every run."""
    os.makedirs(os.path.dirname(path), exist_ok=True)
    rnd = random.Random(os.path.basename(path))
    with open(path, "wb") as f:
        f.write(head)
        f.write(rnd.randbytes(size - len(head)))


def text(path, s):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8", newline="\r\n") as f:
        f.write(s)


OPTION_INFO = """OptionInfoList = {}
OptionInfoList["ISFULLSCREENMODE"] = 0
OptionInfoList["WIDTH"] = 1024
OptionInfoList["HEIGHT"] = 768
OptionInfoList["OLD_WIDTH"] = 1024
OptionInfoList["OLD_HEIGHT"] = 768
OptionInfoList["BITPERPIXEL"] = 32
OptionInfoList["Window_XPos"] = 0
OptionInfoList["Window_YPos"] = 0
OptionInfoList["SOUNDMODE"] = 1
OptionInfoList["BGMISON"] = 1
"""

CLIENT_INFO = """<?xml version="1.0" encoding="utf-8"?>
<clientinfo>
\t<servicetype>korea</servicetype>
\t<servertype>primary</servertype>
\t<connection>
\t\t<display>Sample</display>
\t\t<address>127.0.0.1</address>
\t\t<port>6900</port>
\t\t<version>55</version>
\t\t<langtype>1</langtype>
\t</connection>
</clientinfo>"""

DGVOODOO_CONF = """[General]
OutputAPI = d3d11_fl10_1
FullScreenMode = false
ScalingMode = unspecified

[DirectX]
DisableAndPassThru = false
Resolution = unforced
"""


def make_client(root, game_exe, grf_mb):
    """The made-up client tree."""
    os.makedirs(root, exist_ok=True)
    shutil.copyfile(game_exe, os.path.join(root, "Ragnarok.exe"))
    grf = b"Master of Magic\0"
    blob(os.path.join(root, "data.grf"), grf_mb << 20, grf)
    blob(os.path.join(root, "rdata.grf"), 1 << 20, grf)
    blob(os.path.join(root, "prerenewal.grf"), 1 << 20, grf)
    blob(os.path.join(root, "DDraw.dll"), 200 * 1024, b"MZ")
    blob(os.path.join(root, "D3DImm.dll"), 120 * 1024, b"MZ")
    text(os.path.join(root, "dgVoodoo.conf"), DGVOODOO_CONF)
    text(os.path.join(root, "DATA.INI"), "[Data]\n0=ru.grf\n1=rdata.grf\n2=prerenewal.grf\n3=data.grf\n")
    text(os.path.join(root, "data", "clientinfo.xml"), CLIENT_INFO)
    text(os.path.join(root, "data", "sclientinfo.xml"), CLIENT_INFO)
    text(os.path.join(root, "savedata", "OptionInfo.lua"), OPTION_INFO)
    for d, dirs, files in os.walk(root):
        for n in files + dirs:
            os.utime(os.path.join(d, n), (FIXED_TIME, FIXED_TIME))


def pack(client_dir, archive):
    if os.path.exists(archive):
        os.remove(archive)
    subprocess.run(["7z", "a", "-t7z", "-mx=1", "-bd", os.path.abspath(archive), "."],
                   cwd=client_dir, check=True, stdout=subprocess.DEVNULL)


def main():
    ap = argparse.ArgumentParser(description="sample data for the game site stand-in (launcher 3)")
    ap.add_argument("outdir")
    ap.add_argument("--base", required=True, help="site address, e.g. http://127.0.0.1:8080")
    ap.add_argument("--game", help="built stand-in Ragnarok.exe (default: build stubs/game)")
    ap.add_argument("--launcher", help="exe offered as the newer launcher (default: the game stand-in)")
    ap.add_argument("--launcher-version", default="3.1.0")
    ap.add_argument("--grf-mb", type=int, default=4, help="size of data.grf in MiB")
    ap.add_argument("--component-rev", type=int, default=1, help="content revision of ru.grf")
    a = ap.parse_args()

    out = os.path.abspath(a.outdir)
    base = a.base.rstrip("/")
    now = datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")
    work = tempfile.mkdtemp(prefix="sample-")
    try:
        game = a.game or build_game(os.path.join(work, "game"))
        client = os.path.join(work, "client")
        make_client(client, game, a.grf_mb)

        archive = os.path.join(out, "pelnovio-client.7z")
        os.makedirs(out, exist_ok=True)
        pack(client, archive)
        write_json(os.path.join(out, "download.json"), {
            "updated": now,
            "files": [entry(archive, base, "pelnovio-client.7z")],
        })

        # Components: the two dgVoodoo DLLs (also in the archive) and ru.grf (only here).
        comps = []
        cdir = os.path.join(out, "components")
        os.makedirs(cdir, exist_ok=True)
        for name in ("DDraw.dll", "D3DImm.dll"):
            shutil.copyfile(os.path.join(client, name), os.path.join(cdir, name))
        rnd = random.Random("ru.grf")
        with open(os.path.join(cdir, "ru.grf"), "wb") as f:
            f.write(b"Master of Magic\0" + ("rev %d\n" % a.component_rev).encode() + rnd.randbytes(256 * 1024))
        for name in ("ru.grf", "DDraw.dll", "D3DImm.dll"):
            e = entry(os.path.join(cdir, name), base, "components/" + name)
            comps.append({"name": name, "target": name, "bytes": e["bytes"], "sha256": e["sha256"],
                          "href": e["href"], "repair": True})

        lexe = os.path.join(out, "launcher", "PelnoVio.Launcher.exe")
        os.makedirs(os.path.dirname(lexe), exist_ok=True)
        shutil.copyfile(a.launcher or game, lexe)
        le = entry(lexe, base, "launcher/PelnoVio.Launcher.exe")
        write_json(os.path.join(out, "launcher", "manifest.json"), {
            "launcher": {"version": a.launcher_version, "href": le["href"], "bytes": le["bytes"],
                         "sha256": le["sha256"], "published": now},
            "notes": "Пример для проверки: лаунчер " + a.launcher_version + ", компоненты ru.grf (rev %d), DDraw.dll, D3DImm.dll." % a.component_rev,
            "files": [{"name": n, "bytes": os.path.getsize(os.path.join(client, n))}
                      for n in ("Ragnarok.exe", "data.grf", "rdata.grf", "prerenewal.grf")],
            "components": comps,
        })

        write_json(os.path.join(out, "status.json"), {
            "status": "online", "login": True, "char": True, "map": True,
            "players_online": 42, "updated": now,
        })
    finally:
        shutil.rmtree(work, ignore_errors=True)
    print(out)


if __name__ == "__main__":
    main()
