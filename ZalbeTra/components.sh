#!/usr/bin/env bash
# Writes components.json into the program folder: aria2c.exe bundled as bin/aria2c.exe (a copy of
# the machine's aria2c); yt-dlp.exe, ffmpeg.exe and node.exe copied into the folder that
# stubs/component-server serves, and listed with that server's address.
set -euo pipefail
out=$1 files=$2 base=$3
mkdir -p "$out/bin" "$files"
cp -f "$(command -v aria2c)" "$out/bin/aria2c.exe"
entry() { # name file bundled
  local size hash
  size=$(stat -c %s "$2"); hash=$(sha256sum "$2" | cut -d' ' -f1)
  if [ "$3" = true ]; then
    printf '{"name":"%s","version":"debian","sha256":"%s","bytes":%s,"bundled":true}' "$1" "$hash" "$size"
  else
    printf '{"name":"%s","version":"debian","sha256":"%s","bytes":%s,"url":"%s/%s","downloadSha256":"%s","downloadBytes":%s,"bundled":false}' "$1" "$hash" "$size" "$base" "$1" "$hash" "$size"
  fi
}
list=$(entry aria2c.exe "$out/bin/aria2c.exe" true)
for tool in yt-dlp ffmpeg node; do
  path=$(command -v "$tool" || true)
  [ -n "$path" ] || continue
  cp -f "$(readlink -f "$path")" "$files/$tool.exe"
  list="$list,$(entry "$tool.exe" "$files/$tool.exe" false)"
done
printf '{"components":[%s]}\n' "$list" > "$out/components.json"
