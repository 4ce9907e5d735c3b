#!/usr/bin/env bash
# Starts LaunchDelayedReboot under Mono, with the registry value that Timberline would have written.
# Usage: stubs/start.sh [SHARED_DIR]; without it, a temporary folder holding the PRReboot.exe stand-in.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build -v q "$root/src/PROJECTS/core/Reboot/LaunchDelayedReboot"
dotnet build -v q "$root/stubs/PRReboot"
shared=${1-$(mktemp -d)/Shared}
if [ $# = 0 ]; then mkdir "$shared"; cp "$root/stubs/PRReboot/bin/Debug/net48/PRReboot.exe" "$shared"; fi
# Mono's File.Exists looks for "Shared\PRReboot.exe" beside the folder (../shared/NOTES.md).
dir=${shared%\\}
[ -f "$dir/PRReboot.exe" ] && ln -sfn "${dir##*/}/PRReboot.exe" "$dir\\PRReboot.exe"
export MONO_REGISTRY_PATH=$(mktemp -d) MONO_TRACE_LISTENER=Console.Out
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/software/timberline/general"
printf '<values><value name="Shared Directory" type="string">%s</value></values>' "$shared" \
  > "$MONO_REGISTRY_PATH/LocalMachine/software/timberline/general/values.xml"
exec mono "$root/src/PROJECTS/core/Reboot/LaunchDelayedReboot/bin/Debug/net48/LaunchDelayedReboot.exe"
