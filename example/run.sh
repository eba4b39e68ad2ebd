#!/usr/bin/env bash
# The start: builds, starts the invoicing API stand-in in the background (not with SIN_API=1), runs
# the host example on example/sample.json or on the file given, and stops the stand-in at the end.
set -u
file=$(realpath "${1:-$(dirname "$0")/sample.json}")
cd "$(dirname "$0")/.."
dotnet build OEMFiscalServer.slnx -nologo -v q || exit 1
bash stubs/InvoicingApi/hosts.sh
export MONO_IOMAP=all
if [ "${SIN_API:-0}" != 1 ]; then
    mono stubs/InvoicingApi/bin/Debug/net48/InvoicingApi.exe &
    trap "kill $!" EXIT
    for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/9090) 2>/dev/null && break; sleep 0.2; done
fi
# The plug-in reads PRINTER_CONFIG.json under its fiscal path, which Mono maps below the run folder.
cd example/HostExample/bin/Debug/net48
mkdir -p "C:/Users/Public/Documents/Skidata/FDI" && cp ../../../../PRINTER_CONFIG.json "C:/Users/Public/Documents/Skidata/FDI/"
if [ -n "${DISPLAY:-}" ]; then mono HostExample.exe "$file"; else xvfb-run -a mono HostExample.exe "$file"; fi
