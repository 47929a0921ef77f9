#!/usr/bin/env bash
# Starts (or stops) the upgrade stand-in (stubs/Upgrade): builds the application at version 1.0.1,
# writes run/upgrade/manifest.json listing the files that differ from the installed application
# (run/launcher/application) with their md5s, copies them and the notes file to run/upgrade/files,
# and serves run/upgrade on the launcher's Upgrade:ManifestUrl (http://127.0.0.1:8089).
# Usage: upgrade-standin.sh start | upgrade-standin.sh stop
set -eu
cd "$(dirname "$0")/.."
DIR=run/upgrade
stop() { [ -f "$DIR/pid" ] && kill "$(cat "$DIR/pid")" 2>/dev/null || true; rm -f "$DIR/pid"; }
case "${1:-start}" in
  start)
    stop; rm -rf "$DIR" run/upgrade-build; mkdir -p "$DIR/files"
    dotnet publish ELTENOR/ELTENOR.csproj -c Release -p:Version=1.0.1 -o run/upgrade-build -v quiet -nologo
    cp stubs/Upgrade/files/UpgradeNotes.txt run/upgrade-build/
    entries=""
    for file in $(cd run/upgrade-build && find . -type f | sed 's|^\./||' | sort); do
      cmp -s "run/upgrade-build/$file" "run/launcher/application/$file" && continue
      mkdir -p "$DIR/files/$(dirname "$file")" && cp "run/upgrade-build/$file" "$DIR/files/$file"
      entries="$entries${entries:+,}
    { \"filePath\": \"$file\", \"md5\": \"$(md5sum < "$DIR/files/$file" | cut -d' ' -f1)\", \"action\": \"add\" }"
    done
    cat > "$DIR/manifest.json" <<JSON
{
  "baseUrl": "http://127.0.0.1:8089/files/",
  "version": "1.0.1",
  "lastUpdated": "$(date +%F)",
  "applyWithinDays": 7,
  "files": [$entries
  ]
}
JSON
    nohup python3 -m http.server 8089 --bind 127.0.0.1 --directory "$DIR" > run/upgrade-server.log 2>&1 &
    echo $! > "$DIR/pid"
    echo "Upgrade 1.0.1 ($(grep -c filePath "$DIR/manifest.json") files) served on http://127.0.0.1:8089/manifest.json" ;;
  stop)
    stop ;;
esac
