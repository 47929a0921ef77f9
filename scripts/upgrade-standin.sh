#!/usr/bin/env bash
# Starts (or stops) the upgrade stand-in (stubs/Upgrade): builds the application at version 1.0.1,
# writes run/upgrade/manifest.json listing the files that differ from the installed application
# (default run/launcher/application) with their md5s, copies them and the notes file to
# run/upgrade/files, and serves run/upgrade on the launcher's Upgrade:ManifestUrl.
# Usage: upgrade-standin.sh start [APPLICATION_FOLDER] | upgrade-standin.sh stop
set -eu
cd "$(dirname "$0")/.."
DIR=run/upgrade
PORT=${UPGRADE_PORT:-8089}
stop() { [ -f "$DIR/pid" ] && kill "$(cat "$DIR/pid")" 2>/dev/null || true; rm -f "$DIR/pid"; }
case "${1:-start}" in
  start)
    INSTALLED=${2:-run/launcher/application}
    stop; rm -rf "$DIR" run/upgrade-build; mkdir -p "$DIR/files"
    dotnet publish 005_ELTENOR/ELTENOR.csproj -c Release -p:Version=1.0.1 -o run/upgrade-build -v quiet -nologo
    cp stubs/Upgrade/files/UpgradeNotes.txt run/upgrade-build/
    entries=""
    for file in $(cd run/upgrade-build && find . -type f | sed 's|^\./||' | sort); do
      cmp -s "run/upgrade-build/$file" "$INSTALLED/$file" && continue
      mkdir -p "$DIR/files/$(dirname "$file")" && cp "run/upgrade-build/$file" "$DIR/files/$file"
      entries="$entries${entries:+,}
    { \"filePath\": \"$file\", \"md5\": \"$(md5sum < "$DIR/files/$file" | cut -d' ' -f1)\", \"action\": \"add\" }"
    done
    cat > "$DIR/manifest.json" <<JSON
{
  "baseUrl": "http://127.0.0.1:$PORT/files/",
  "version": "1.0.1",
  "lastUpdated": "$(date +%F)",
  "applyWithinDays": 7,
  "files": [$entries
  ]
}
JSON
    nohup python3 -m http.server "$PORT" --bind 127.0.0.1 --directory "$DIR" > run/upgrade-server.log 2>&1 &
    echo $! > "$DIR/pid"
    echo "Upgrade 1.0.1 ($(grep -c filePath "$DIR/manifest.json") files) served on http://127.0.0.1:$PORT/manifest.json" ;;
  stop)
    stop ;;
esac
