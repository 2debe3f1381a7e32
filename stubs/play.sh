#!/usr/bin/env bash
# Builds the plug-in, installs it into the game folder named first (as the loader expects it:
# BepInEx/plugins/CustomBuildings/) and starts the host program there with the other arguments.
set -euo pipefail
game="${1:?usage: bash stubs/play.sh <game folder> [host options]}"; shift
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/src/CustomBuildings.csproj" -c Release -v q -nologo
dotnet build "$root/stubs/Host/Host.csproj" -c Release -v q -nologo
mkdir -p "$game/BepInEx/plugins/CustomBuildings"
cp "$root/src/bin/Release/net10.0/CustomBuildings.dll" "$root/src/bin/Release/net10.0/0Harmony.dll" "$game/BepInEx/plugins/CustomBuildings/"
dotnet "$root/stubs/Host/bin/Release/net10.0/Host.dll" "$game" "$@"
