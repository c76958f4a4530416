#!/usr/bin/env bash
# Stages the installer payload of WelroRia.exe from Ruxget's build output, with
# payload-manifest.json listing each file and its lowercase sha256.
set -euo pipefail
from=$1 to=$2 readme=$3
rm -rf "$to"; mkdir -p "$to/bin"
cp "$from/Ruxget.exe" "$from/components.json" "$from/identity.json" "$to/"
cp "$readme" "$to/README.md"
cp "$from/bin/aria2c.exe" "$to/bin/aria2c.exe"
files=""
for f in Ruxget.exe components.json identity.json README.md bin/aria2c.exe; do
  files="$files${files:+,}{\"Path\":\"$f\",\"Sha256\":\"$(sha256sum "$to/$f" | cut -d' ' -f1)\"}"
done
printf '{"files":[%s]}\n' "$files" > "$to/payload-manifest.json"
