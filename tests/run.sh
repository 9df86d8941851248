#!/usr/bin/env bash
# Builds PelneRio and its tests, starts the mail servers the e-mail tests use, and runs the tests
# under mono in a virtual display (SynchronizeInvoke and the main window need one).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build PelneRio.sln
base=$(mktemp -d)
trap 'bash tests/mail/servers.sh stop "$base"' EXIT
bash tests/mail/servers.sh start "$base"
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
PELNERIO_MAILDIR="$base/home/orders/Maildir" xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	tests/PelneRio.Tests/bin/Debug/net48/PelneRio.Tests.dll -parallel none "$@"
