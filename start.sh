#!/bin/sh
# Starts the program with two stand-in phone apps from stubs/Receiver. The program runs in the
# network namespace audiolink-pc (10.77.0.1), the apps in audiolink-phone (10.77.0.2), joined by a
# veth pair, so no packet leaves this machine's namespaces. The window opens on the current display,
# or under Xvfb where there is none. Needs root, Mono, sox and Xvfb.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
dotnet build stubs/Receiver -nologo -v q
run=$PWD/run
inputs=${AUDIOLINK_INPUTS:-$run/inputs}
mkdir -p "$run"
if [ ! -d "$inputs" ]; then
  mkdir -p "$inputs"
  sox -n -r 48000 -b 16 -c 2 -e signed-integer -t raw "$inputs/Tom 440 Hz.pcm" synth 10 sine 440 vol 0.5
  sox -n -r 48000 -b 16 -c 2 -e signed-integer -t raw "$inputs/Tom 880 Hz.pcm" synth 10 sine 880 vol 0.5
fi

stop() {
  [ -z "$apps" ] || kill $apps 2> /dev/null || true
  ip netns del audiolink-pc 2> /dev/null || true
  ip netns del audiolink-phone 2> /dev/null || true
  rm -rf /etc/netns/audiolink-pc
}
apps=
stop
trap stop EXIT
trap 'exit 1' INT TERM
ip netns add audiolink-pc
ip netns add audiolink-phone
ip link add audiolink0 netns audiolink-pc type veth peer name audiolink1 netns audiolink-phone
ip -n audiolink-pc addr add 10.77.0.1/24 brd + dev audiolink0
ip -n audiolink-phone addr add 10.77.0.2/24 brd + dev audiolink1
# Inside audiolink-pc, the host name "celular" resolves to the apps' address.
mkdir -p /etc/netns/audiolink-pc
{ cat /etc/hosts; echo "10.77.0.2 celular"; } > /etc/netns/audiolink-pc/hosts
ip -n audiolink-pc link set lo up
ip -n audiolink-pc link set audiolink0 up
ip -n audiolink-phone link set lo up
ip -n audiolink-phone link set audiolink1 up

receiver="mono stubs/Receiver/bin/Debug/net48/Receiver.exe"
ip netns exec audiolink-phone $receiver --name "Pixel de Ana" --app "Receptor A" --id phone-a \
  --control 48231 --audio 48232 --output "$run/phone-a.pcm" > "$run/phone-a.log" 2>&1 &
apps=$!
ip netns exec audiolink-phone $receiver --name "Galaxy de Rui" --app "Receptor B" --id phone-b \
  --control 48241 --audio 48242 --output "$run/phone-b.pcm" > "$run/phone-b.log" 2>&1 &
apps="$apps $!"
echo "Stand-in apps at 10.77.0.2, host name celular (TCP 48231 and 48241): logs $run/phone-a.log, $run/phone-b.log;"
echo "received audio $run/phone-a.pcm, $run/phone-b.pcm; inputs in $inputs."

set -- mono src/bin/Debug/net48/AudioLink.exe
[ -n "$DISPLAY" ] || set -- xvfb-run -a -s "-screen 0 1280x800x24" "$@"
ip netns exec audiolink-pc env AUDIOLINK_INPUTS="$inputs" "$@"
