#!/usr/bin/env bash
# Builds the whole solution and runs every test assembly under tests/ with the xunit console
# runner on Mono (under Xvfb). Prints "N passed, N failed" and exits non-zero on a build error
# or a failed test.
set -u
cd "$(dirname "$0")"

if ! command -v mono >/dev/null 2>&1 || ! command -v xvfb-run >/dev/null 2>&1; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb || exit 1
fi

dotnet build talvivia.slnx -c Debug -nologo -v q || { echo "build failed"; exit 1; }

runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe"
export MONO_IOMAP=all
passed=0; failed=0; status=0
for dll in tests/*/bin/Debug/net48/*.Tests.dll; do
  out=$(xvfb-run -a mono "$runner" "$dll" -parallel none 2>&1)
  rc=$?
  echo "$out"
  line=$(echo "$out" | grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" | tail -n 1)
  total=$(echo "$line" | sed -E 's/.*Total: ([0-9]+).*/\1/')
  errors=$(echo "$line" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
  fails=$(echo "$line" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
  skipped=$(echo "$line" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
  if [ -z "$line" ]; then failed=$((failed + 1)); status=1; continue; fi
  passed=$((passed + total - fails - skipped))
  failed=$((failed + fails + errors))
  [ "$rc" -eq 0 ] || status=1
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] || status=1
exit $status
