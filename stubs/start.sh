#!/usr/bin/env bash
# Host stand-in for Windows at start: gives Mono's emulated registry the MachineGuid that Windows
# keeps in HKLM\SOFTWARE\Microsoft\Cryptography (derived once from /etc/machine-id; an existing
# value stays), then builds the player and starts it under Mono.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
exe="$root/src/bin/${CONFIGURATION:-Debug}/net48/Zallalia.JinglePlayer.exe"
keydir="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/cryptography"
if ! grep -qs 'name="MachineGuid"' "$keydir/values.xml"; then
  id="$(tr -d '\n' < /etc/machine-id)"
  guid="${id:0:8}-${id:8:4}-${id:12:4}-${id:16:4}-${id:20:12}"
  mkdir -p "$keydir"
  printf '<values>\n<value name="MachineGuid" type="string">%s</value>\n</values>\n' "$guid" > "$keydir/values.xml"
fi
dotnet build "$root/src/Zallalia.JinglePlayer.csproj" -c "${CONFIGURATION:-Debug}" -v q -nologo -clp:ErrorsOnly >&2
export MONO_IOMAP="${MONO_IOMAP:-all}"
exec mono "$exe" "$@"
