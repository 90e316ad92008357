#!/bin/sh
# Starts the program inside a private network namespace (discovery broadcasts to every subnet),
# under the current display or under Xvfb where there is none. Needs root, Mono, sox and Xvfb.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
run=$PWD/run
inputs=${AUDIOLINK_INPUTS:-$run/inputs}
if [ ! -d "$inputs" ]; then
  mkdir -p "$inputs"
  sox -n -r 48000 -b 16 -c 2 -e signed-integer -t raw "$inputs/Tom 440 Hz.pcm" synth 10 sine 440 vol 0.5
  sox -n -r 48000 -b 16 -c 2 -e signed-integer -t raw "$inputs/Tom 880 Hz.pcm" synth 10 sine 880 vol 0.5
fi
ip netns del audiolink-pc 2> /dev/null || true
ip netns add audiolink-pc
ip -n audiolink-pc link set lo up
app="env AUDIOLINK_INPUTS=$inputs mono src/bin/Debug/net48/AudioLink.exe"
if [ -n "$DISPLAY" ]; then
  ip netns exec audiolink-pc $app
else
  ip netns exec audiolink-pc xvfb-run -a -s "-screen 0 1280x800x24" $app
fi
ip netns del audiolink-pc
