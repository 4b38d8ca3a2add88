#!/usr/bin/env bash
# Does what an installer and a browser would: builds the runtime, lays the client out beside it
# as netcoreapp2.0/2.0.0.0/, starts the session server stand-in on 127.0.0.1 and starts the
# runtime with the link the server prints (under Xvfb when there is no display).
#
#   ./start.sh mockup                      the client's own simulated session, no server
#   ./start.sh [SessionServer arguments]   a session of the server stand-in, for example
#   ./start.sh --text "Hello" ./contract.pdf
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
out="$root/out"
rid="$(dotnet --info | sed -n 's/^ *RID: *//p' | head -n 1)"

dotnet publish "$root/CyriRio.WebSigner.Client.Runtime/CyriRio.WebSigner.Client.Runtime.csproj" -o "$out/runtime" -nologo -v q
dotnet publish "$root/CyriRio.WebSigner.Client/CyriRio.WebSigner.Client.csproj" -r "$rid" --self-contained false \
  -o "$out/runtime/netcoreapp2.0/2.0.0.0" -nologo -v q
export PATH="$root/stubs/bin:$PATH"

run_runtime() {
  if [ -z "${DISPLAY:-}" ]; then
    xvfb-run -a -s "-screen 0 1280x900x24" dotnet "$out/runtime/CyriRio.WebSigner.Client.Runtime.dll" "$1"
  else
    dotnet "$out/runtime/CyriRio.WebSigner.Client.Runtime.dll" "$1"
  fi
}

if [ "${1:-}" = "mockup" ]; then
  run_runtime "asdwebsigner://v1/2.0.0.0/http://127.0.0.1/ mockup en-US"
  exit 0
fi

dotnet build "$root/stubs/SessionServer/SessionServer.csproj" -o "$out/server" -nologo -v q
fifo="$(mktemp -u)"; mkfifo "$fifo"
# the server's console stays open on this terminal: type cancel, end or quit there
dotnet "$out/server/SessionServer.dll" --files-dir "$out/server-files" "$@" > "$fifo" &
server=$!
trap 'kill $server 2>/dev/null || true; rm -f "$fifo"' EXIT
exec 3< "$fifo"
read -r first <&3
link="${first#LINK }"
echo "$link"
( cat <&3 ) &
run_runtime "$link"
