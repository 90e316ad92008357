#!/bin/sh
# Builds and runs the tests under Xvfb inside a private network namespace, since discovery
# broadcasts. Besides lo it holds a veth pair of its own with 10.78.0.1/24, so the program's
# broadcasts loop back to the stand-in apps in the tests and no packet leaves the namespace.
# Needs root (ip netns), Mono and xvfb-run.
set -e
cd "$(dirname "$0")/AudioLink.Tests"
dotnet build -nologo -v q
ns=audiolink-test-$$
ip netns add "$ns"
trap 'ip netns del "$ns"' EXIT
ip -n "$ns" link set lo up
ip -n "$ns" link add audiolink0 type veth peer name audiolink1
ip -n "$ns" addr add 10.78.0.1/24 brd + dev audiolink0
ip -n "$ns" link set audiolink0 up
ip -n "$ns" link set audiolink1 up
ip netns exec "$ns" xvfb-run -a -s "-screen 0 1280x800x24" dotnet test --no-build -nologo "$@"
