#!/usr/bin/env bash
# Starts the built service under mono-service, as the README does, from a copy of bin/ in a
# folder of its own, and checks the failure job and the start and stop jobs.
set -u
work=$(mktemp -d)
trap 'kill $pid 2>/dev/null; rm -rf "$work"' EXIT
cp bin/PrintServer.exe bin/IPDSDLL.dll "$work"
passed=0 failed=0 pid=
check() # description, command...
{
	if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
start() # name: runs the service in the background with its own lock file and event log folder
{
	MONO_EVENTLOG_TYPE=local:"$work/$1.log" mono-service --no-daemon -l:"$work/$1.lock" \
		"$work/PrintServer.exe" 2>"$work/$1.err" &
	pid=$!
}
ended() # waits up to 30 s for the service to exit, then kills it; returns its exit code
{
	for i in $(seq 60); do kill -0 $pid 2>/dev/null || break; sleep 0.5; done
	kill -KILL $pid 2>/dev/null
	wait $pid
}

# Failure: with no licence file the start thread logs the exception and the process exits with -1.
start nolicence
ended; rc=$?
check "exits with 255 without a licence file (was $rc)" test $rc = 255
entry=$(cat "$work"/nolicence.log/Application/*.log | tr -d '\0')
check "event log holds the failed start from cynedex" bash -c '[[ $0 == *"Source: cynedex"*"$1"*cynedex.lic* ]]' \
	"$entry" $'Failed\tto execute Run:\tSystem.IO.FileNotFoundException'

# Start and stop: the engine runs under the licence file's text until SIGTERM stops it through OnStop.
licence="test licence $RANDOM$RANDOM"
echo "$licence" > "$work/cynedex.lic"
start run
# mono-service catches SIGTERM only after OnStart has returned, so wait for its handler (SigCgt bit 15) too.
caught() { (( 0x$(awk '/SigCgt/ { print $2 }' /proc/$pid/status) >> 14 & 1 )); }
for i in $(seq 60); do grep -qF "$licence" "$work/run.err" && caught && break; sleep 0.5; done
check "engine runs under the licence file's text" grep -qF "licence: $licence" "$work/run.err"
kill -TERM $pid; ended; rc=$?
check "engine stops on SIGTERM" grep -qF "engine stopped" "$work/run.err"
check "exits with 0 after SIGTERM (was $rc)" test $rc = 0

echo "$passed passed, $failed failed"
test $failed = 0
