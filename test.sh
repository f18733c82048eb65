#!/usr/bin/env bash
# Builds the app and its tests, then runs every test under Mono in a virtual X display.
# History, settings and the error log go to a fresh temporary folder, never the user's own.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/LanmeLio.Benchmark.Tests -nologo -v quiet
data=$(mktemp -d)
trap 'rm -rf "$data"' EXIT
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
XDG_DATA_HOME="$data" xvfb-run -a mono "$runner" tests/LanmeLio.Benchmark.Tests/bin/Debug/net48/LanmeLio.Benchmark.Tests.dll "$@"
