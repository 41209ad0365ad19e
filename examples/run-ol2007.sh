#!/usr/bin/env bash
# Starts the RMS stand-in on examples/rms and the Ol2007Host add-in in the stand-in Outlook, with
# LANLABEX_DELTA set to a folder of its own whose server-conf.xml points at 127.0.0.1. Type control
# ids (btnHello, btnConsole) to click them; end the input (Ctrl-D) to shut the add-in down.
set -u
cd "$(dirname "$0")/.."
dotnet build talvivia.slnx -nologo -v q >/dev/null || exit 1
export LANLABEX_DELTA="${LANLABEX_DELTA:-$(mktemp -d)}"
export MONO_IOMAP=all
mkdir -p "$LANLABEX_DELTA/Conf"
echo '<ServerConfig><Server>127.0.0.1</Server></ServerConfig>' > "$LANLABEX_DELTA/Conf/server-conf.xml"
mono stubs/RmsServer/bin/Debug/net48/RmsServer.exe examples/rms &
rms=$!
trap 'kill $rms 2>/dev/null' EXIT
sleep 1
host="mono stubs/OutlookHost/bin/Debug/net48/OutlookHost.exe"
if [ -z "${DISPLAY:-}" ]; then host="xvfb-run -a $host"; fi
$host
echo "logs: $LANLABEX_DELTA/ol2007 (startup.log, host.log, guest.log)"
