#!/usr/bin/env bash
# Builds the whole solution (Core, the App, the stand-ins and the tests), then runs the tests against
# the stand-in over a private network of two namespaces joined by a veth pair: the stand-in runs
# at 10.77.0.1/24, the tests at 10.77.0.2/24, where the veth is the only private interface. The
# LAN tests read the printer's address from DORLALIX_TEST_PRINTER. No traffic goes anywhere else.
# Needs root (ip netns). Extra arguments go to dotnet test (e.g. --filter LanPrinterTests).
set -euo pipefail
cd "$(dirname "$0")/.."
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build DorlaLix.slnx -nologo -v q -clp:ErrorsOnly

id=$$
printer=dlx-printer-$id tests=dlx-tests-$id
data=$(mktemp -d)
pid=
cleanup() {
  status=$?
  [ "$status" -ne 0 ] && [ -f "$data/printer.log" ] && { echo "--- stand-in printer log:"; cat "$data/printer.log"; }
  [ -n "$pid" ] && kill "$pid" 2>/dev/null && wait "$pid" 2>/dev/null || true
  ip netns del "$printer" 2>/dev/null || true
  ip netns del "$tests" 2>/dev/null || true
  rm -rf "$data"
}
trap cleanup EXIT
ip netns add "$printer"
ip netns add "$tests"
ip link add "dlxp$id" netns "$printer" type veth peer name "dlxt$id" netns "$tests"
ip -n "$printer" addr add 10.77.0.1/24 dev "dlxp$id"
ip -n "$tests" addr add 10.77.0.2/24 dev "dlxt$id"
for ns in "$printer" "$tests"; do ip -n "$ns" link set lo up; done
ip -n "$printer" link set "dlxp$id" up
ip -n "$tests" link set "dlxt$id" up

ip netns exec "$printer" dotnet stubs/printer/bin/Debug/net10.0/StandInPrinter.dll --print-seconds 6 --data "$data" >"$data/printer.log" 2>&1 &
pid=$!
for _ in $(seq 100); do
  kill -0 "$pid" 2>/dev/null || { cat "$data/printer.log"; echo "stand-in printer exited" >&2; exit 1; }
  if ip netns exec "$tests" bash -c '(: </dev/tcp/10.77.0.1/18910) && (: </dev/tcp/10.77.0.1/8883)' 2>/dev/null; then break; fi
  sleep 0.2
done
ip netns exec "$tests" env DORLALIX_TEST_PRINTER=10.77.0.1 dotnet test tests/DorlaLix.Core.Tests --no-build "$@"
