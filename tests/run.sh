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
# mono-service catches SIGTERM only after OnStart has returned.
running() # text, name: waits up to 30 s for the engine's text and mono-service's SIGTERM handler (SigCgt bit 15)
{
	caught() { (( 0x$(awk '/SigCgt/ { print $2 }' /proc/$pid/status) >> 14 & 1 )); }
	for i in $(seq 60); do grep -qF "$1" "$work/$2.err" && caught && break; sleep 0.5; done
}
engine() # body of Run, Stop's result: builds a test engine in place of the stand-in; its Stop sets stopped
{
	cc -shared -fPIC -x c -o "$work/IPDSDLL.dll" - <<-EOF
	#include <unistd.h>
	static volatile int stopped;
	int run(const char *info) { write(2, "running\n", 8); $1 }
	int stop(void) { stopped = 1; return ${2:-0}; }
	__asm__(".globl \"#1\"\n.set \"#1\", run\n.globl \"#2\"\n.set \"#2\", stop\n");
	EOF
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
running "$licence" run
check "engine runs under the licence file's text" grep -qF "licence: $licence" "$work/run.err"
kill -TERM $pid; ended; rc=$?
check "engine stops on SIGTERM" grep -qF "engine stopped" "$work/run.err"
check "exits with 0 after SIGTERM (was $rc)" test $rc = 0

# Stop: an engine that takes a moment to return from Run after Stop ends the service cleanly too.
engine 'while (!stopped) usleep(1000); usleep(300000); return 0;'
start slowstop
running running slowstop
kill -TERM $pid; ended; rc=$?
check "exits with 0 when Run returns after the stop (was $rc)" test $rc = 0

# Failure: an engine whose Stop returns an error code ends the service with -1.
engine 'while (!stopped) usleep(1000); return 0;' 5
start stoperror
running running stoperror
kill -TERM $pid; ended; rc=$?
check "exits with 255 when Stop returns an error code (was $rc)" test $rc = 255
check "event log holds Stop's error code" grep -qa "Stop returned error code 5" "$work"/stoperror.log/Application/*.log

# Failure: an engine whose Run returns an error code ends the service the same way.
engine 'return 3;'
start runerror
ended; rc=$?
check "exits with 255 when Run returns an error code (was $rc)" test $rc = 255
check "event log holds Run's error code" grep -qa "Run returned error code 3" "$work"/runerror.log/Application/*.log

echo "$passed passed, $failed failed"
test $failed = 0
