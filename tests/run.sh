#!/bin/sh
# Builds and runs the tests inside a private network namespace with only lo up, under Xvfb, since
# discovery broadcasts. Needs root (ip netns), Mono and xvfb-run.
set -e
cd "$(dirname "$0")/AudioLink.Tests"
dotnet build -nologo -v q
ns=audiolink-test-$$
ip netns add "$ns"
trap 'ip netns del "$ns"' EXIT
ip -n "$ns" link set lo up
ip netns exec "$ns" xvfb-run -a -s "-screen 0 1280x800x24" dotnet test --no-build -nologo "$@"
