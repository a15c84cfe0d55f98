#!/usr/bin/env bash
# Stand-in for the game and its mod (not the real game): plays the game's part for one session.
# Usage: stubs/game.sh URL GIFT MODE [EXE]   (EXE defaults to src/bin/Debug/net48/GiftBridge.exe)
# Writes the session files beside GiftBridge.exe, runs a process named Ride-Win64-Shipping, starts
# the bridge, and on Enter prints the coins queued so far and ends the game process.
set -eu
url=$1 gift=$2 mode=$3
exe=${4:-$(dirname "$0")/../src/bin/Debug/net48/GiftBridge.exe}
dir=$(cd "$(dirname "$exe")" && pwd)
token=$(od -An -N8 -tx1 /dev/urandom | tr -d ' \n')

printf '%s\n' "$token" > "$dir/active-session.txt"
printf '%s\n%s\n%s\n' "$url" "$gift" "$mode" > "$dir/$token.settings"
: > "$dir/$token.queue"

# Mono finds a native process by its executable's file name.
game_exe=$(mktemp -d)/Ride-Win64-Shipping
cp "$(command -v sleep)" "$game_exe"
"$game_exe" infinity &
game=$!

mono "$dir/GiftBridge.exe" "$token" &
bridge=$!
echo "Session $token started; the bridge logs to $dir/bridge.log. Press Enter to end the game."
read -r _ || true
echo "Coins queued:"
od -An -td4 -v "$dir/$token.queue" || true
kill "$game"
wait "$bridge" && echo "Bridge exited with 0" || echo "Bridge exited with $?"
rm -rf "$(dirname "$game_exe")"
