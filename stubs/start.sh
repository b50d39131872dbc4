#!/usr/bin/env bash
# Builds and starts the stand-in update server (stubs/UpdateServer), points a private launcher
# profile at it through the launcher's own settings.json, then starts the launcher.
#   stubs/start.sh [port]        (default 5080; LAUNCHER_PROFILE picks the profile folder)
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
port="${1:-5080}"
profile="${LAUNCHER_PROFILE:-$root/.launcher-profile}"

dotnet build "$root/stubs/UpdateServer/UpdateServer.csproj" -v quiet -nologo
dotnet build "$root/src/NFSU2Launcher.UI/NFSU2Launcher.Avalonia.csproj" -v quiet -nologo

dotnet "$root/stubs/UpdateServer/bin/Debug/net10.0/UpdateServer.dll" "$port" "$root/stubs/UpdateServer/data" &
server=$!
trap 'kill "$server" 2>/dev/null || true' EXIT
for _ in $(seq 1 50); do
  python3 -c "import urllib.request; urllib.request.urlopen('http://127.0.0.1:$port/version.json', timeout=1)" 2>/dev/null && break
  sleep 0.2
done

# The launcher keeps its settings under $XDG_DATA_HOME/NFSU2Launcher; a profile of its own leaves
# the user's settings untouched. A game folder chosen earlier in this profile is kept.
export XDG_DATA_HOME="$profile"
mkdir -p "$profile/NFSU2Launcher"
python3 - "$profile/NFSU2Launcher/settings.json" "http://127.0.0.1:$port/" <<'PY'
import json, os, sys
path, url = sys.argv[1], sys.argv[2]
settings = json.load(open(path)) if os.path.exists(path) else {}
settings["UpdateServerBaseUrl"] = url
json.dump(settings, open(path, "w"), indent=2)
PY

launcher=("$root/src/NFSU2Launcher.UI/bin/Debug/net10.0/NFSU2Launcher.Avalonia")
if [ -z "${DISPLAY:-}" ] && [ -z "${WAYLAND_DISPLAY:-}" ]; then
  launcher=(xvfb-run -a "${launcher[@]}")
fi
"${launcher[@]}"
