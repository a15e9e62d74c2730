#!/usr/bin/env bash
# Starts the example under Mono: commands and kernel event lines come from standard input,
# or from the file named as the first argument (such as sample.txt beside this script).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/TrackerExample.csproj" -nologo -v q -o "$here/bin/run" >&2
exec mono "$here/bin/run/TrackerExample.exe" < "${1:-/dev/stdin}"
