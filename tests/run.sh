#!/usr/bin/env bash
# The project's test command: builds everything, runs the validation programs CurrencyValidation
# and SessionRetryValidation and the tests of tests/FiscalDeviceTests under Mono (these start and
# stop the API stand-in themselves and open the dialogs, under xvfb-run where there is no display),
# and closes with "N passed, N failed" (the PASS and FAIL lines counted; a program that stops
# without a FAIL line counts as one failure).
set -u -o pipefail
cd "$(dirname "$0")/.."
bash stubs/InvoicingApi/hosts.sh
export MONO_IOMAP=all
log=$(mktemp)
if ! dotnet build OEMFiscalServer.slnx -nologo -v q; then
    echo "0 passed, 1 failed"
    exit 1
fi

run() {
    local dir=$1 program=$2
    shift 2
    if ! (cd "$dir" && timeout 900 "$@" mono "bin/Debug/net48/$program.exe") 2>&1 | tee "$log.run"; then
        grep -q '^FAIL:' "$log.run" || echo "FAIL: $program" | tee -a "$log.run"
    fi
    cat "$log.run" >> "$log"
}

run CurrencyValidation CurrencyValidation
run SessionRetryValidation SessionRetryValidation
if [ -n "${DISPLAY:-}" ]; then
    run tests/FiscalDeviceTests FiscalDeviceTests
else
    run tests/FiscalDeviceTests FiscalDeviceTests xvfb-run -a
fi

passed=$(grep -c '^PASS:' "$log")
failed=$(grep -c '^FAIL:' "$log")
rm -f "$log" "$log.run"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
