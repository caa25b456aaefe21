#!/bin/bash
# Builds the program, the stand-in in stubs/ and the tests, then runs the tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build tests/MdcuCompanion.Tests -c Release
export XDG_DATA_HOME="$(mktemp -d)"
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
	tests/MdcuCompanion.Tests/bin/Release/net48/MdcuCompanion.Tests.dll "$@"
