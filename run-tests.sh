#!/usr/bin/env bash
# Builds the solution, then runs the tests under mono inside a private network namespace (so that
# no discovery broadcast leaves the machine), with a Security log of their own. The namespace
# mounts its own /sys, where mono reads whether an interface is up.
set -eu
cd "$(dirname "$0")"
dotnet build LegacyAgent.sln -nologo -v quiet
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
evlog=$(mktemp -d)
export MONO_EVENTLOG_TYPE="local:$evlog" PATH="$PWD/stubs:$PATH"
unshare -n -m sh -c 'mount -t sysfs sysfs /sys; ip link set lo up; ip link add v0 type veth peer name v1; ip addr add 10.254.0.1/24 dev v0; ip addr add 10.254.0.2/24 dev v1; ip link set v0 up; ip link set v1 up; exec "$@"' \
  sh mono "$runner" tests/bin/Debug/net48/LegacyAgent.Tests.dll -noappdomain
