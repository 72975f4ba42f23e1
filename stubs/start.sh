#!/usr/bin/env bash
# The README's start command, with stand-ins for what is not to be had here: builds the launcher and
# the stand-in engine (stubs/openjkdf2), makes a stand-in Jedi Knight folder (stubs/game) and packs a
# stand-in Rekindled.zip of version $1 (1.0 by default) beside ModLauncher.exe, then starts the launcher.
set -euo pipefail
cd "$(dirname "$0")/.."
version=${1:-1.0}
dotnet build src -nologo -v q
dotnet build stubs/openjkdf2 -nologo -v q
game=$PWD/stubs/game
if [ ! -d "$game" ]; then
  mkdir -p "$game/Resource" "$game/Episode"
  touch "$game/Resource/Res1hi.gob" "$game/Resource/Res2.gob" "$game/Resource/jk_.cd" "$game/Episode/JK1.gob"
fi
python3 - "$version" stubs/openjkdf2/bin/Debug/net48/openjkdf2-64.exe src/bin/Debug/net48/Rekindled.zip <<'PY'
import hashlib, json, sys, zipfile
version, engine, package = sys.argv[1:]
files = {"openjkdf2-64.exe": open(engine, "rb").read(), "episode/rekindled.txt": ("Rekindled " + version + " stand-in data.\n").encode()}
manifest = {"format": 1, "game": "jedi-knight-rpg", "version": version, "engineCommit": "stand-in",
            "files": [{"path": p, "sha256": hashlib.sha256(d).hexdigest(), "size": len(d)} for p, d in files.items()]}
with zipfile.ZipFile(package, "w") as z:
    z.writestr("manifest.json", json.dumps(manifest))
    for p, d in files.items(): z.writestr(p, d)
PY
echo "Stand-in Jedi Knight folder: $game"
mono src/bin/Debug/net48/ModLauncher.exe
