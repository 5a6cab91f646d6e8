#!/usr/bin/env bash
# Stand-in for the Windows host, not part of the installer: it runs the built Program.exe under
# Mono as root (so the administrator check passes), makes PowerShell 7 answer to the name of
# Windows PowerShell, and points Program Files at a folder of this machine through ProgramW6432.
set -eu
[ "$(id -u)" = 0 ] || { echo "Run this as root: the installer relaunches itself otherwise." >&2; exit 1; }
export LC_ALL=C.UTF-8
root=$(cd "$(dirname "$0")/.." && pwd)
host=${TMPDIR:-/tmp}/3EWindows-host
export ProgramW6432=${ProgramW6432:-$host/Program Files}
pwsh=$(PATH="$PATH:$HOME/.dotnet/tools" command -v pwsh)
# Mono checks the literal relative name and starts the path with slashes, both from here.
mkdir -p "$host/WindowsPowerShell/v1.0" "$ProgramW6432"
ln -sf "$pwsh" "$host/WindowsPowerShell/v1.0/powershell.exe"
ln -sf "$pwsh" "$host/WindowsPowerShell\\v1.0\\powershell.exe"
cd "$host"
exec mono "$root/src/bin/Debug/net48/Program.exe" "$@"
