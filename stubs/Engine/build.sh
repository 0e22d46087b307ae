#!/usr/bin/env bash
# Builds the stand-in for the offline engine package (brivizo-engine-win-x64.zip, kept beside this
# script) and writes src/engine.json for it: the stand-in engine published for Windows under both
# executable names, plus placeholder files for the other names LocalEngine.Complete requires.
#   build.sh          rebuild the zip and src/engine.json
#   build.sh --check  only check that src/engine.json matches the kept zip
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
zip="$here/brivizo-engine-win-x64.zip"
manifest="$here/../../src/engine.json"

if [ "${1:-}" != "--check" ]; then
    work="$(mktemp -d)"
    trap 'rm -rf "$work"' EXIT
    for name in photo art; do
        # An apphost loads the dll of its own name, so each executable is its own publish.
        dotnet publish "$here/Engine.csproj" -c Release -r win-x64 --self-contained false -nologo -v q \
            -p:AssemblyName=brivizo-engine-$name --artifacts-path "$work/build-$name" -o "$work/package"
    done
    for file in vcomp140.dll models/realesr-animevideov3-x2.{bin,param} models/realesrgan-x4plus-anime.{bin,param} \
        models-upconv_7_photo/{scale2.0x_model,noise{0,1,2,3}_scale2.0x_model}.{bin,param}; do
        mkdir -p "$work/package/$(dirname "$file")"
        echo "placeholder for $file of the offline engine; the stand-in engine does not read it" > "$work/package/$file"
    done
    # Fixed entry order, times and modes, so a rebuild from the same inputs gives the same bytes.
    python3 - "$work/package" "$zip" <<'PY'
import os, sys, zipfile
root, target = sys.argv[1], sys.argv[2]
names = sorted(os.path.relpath(os.path.join(d, f), root).replace(os.sep, "/")
               for d, _, files in os.walk(root) for f in files)
with zipfile.ZipFile(target, "w") as archive:
    for name in names:
        entry = zipfile.ZipInfo(name, (2020, 1, 1, 0, 0, 0))
        entry.external_attr = 0o644 << 16
        with open(os.path.join(root, name), "rb") as data:
            archive.writestr(entry, data.read(), zipfile.ZIP_DEFLATED, 9)
PY
    python3 - "$zip" "$manifest" <<'PY'
import hashlib, json, os, sys
target, manifest = sys.argv[1], sys.argv[2]
data = open(target, "rb").read()
with open(manifest, "w") as out:
    json.dump({"version": "1.0.0", "file": os.path.basename(target), "sha256": hashlib.sha256(data).hexdigest(),
               "size": len(data), "mirrors": ["http://127.0.0.1:5080/engine/"]}, out, indent=2)
    out.write("\n")
PY
fi

python3 - "$zip" "$manifest" <<'PY'
import hashlib, json, os, sys
target, manifest = sys.argv[1], sys.argv[2]
data = open(target, "rb").read()
entry = json.load(open(manifest))
if entry["file"] != os.path.basename(target) or entry["size"] != len(data) or \
        entry["sha256"].lower() != hashlib.sha256(data).hexdigest():
    sys.exit(f"{manifest} does not match {target}")
print(f"{entry['file']}: {len(data)} bytes, sha256 {entry['sha256']}")
PY
