#!/usr/bin/env bash
# 构建并启动程序：先起服务端替身（stubs/，本机 127.0.0.1），再用它的地址和证书指纹启动程序。
# 多余的参数交给替身，例如 ./start.sh --min-version 8.0.0
set -euo pipefail
cd "$(dirname "$0")"
port=${PORT:-29913}
dotnet build stubs -v q -nologo && dotnet build src -v q -nologo
log=$(mktemp)
dotnet stubs/bin/Debug/net10.0/ChatServerStandIn.dll --port "$port" "$@" > "$log" &
stub=$!
trap 'kill $stub' EXIT
until grep -q '^pin ' "$log"; do kill -0 $stub; sleep 0.2; done
CLOUD_SERVER="https://127.0.0.1:$port" CLOUD_PIN_SHA256="$(sed -n 's/^pin //p' "$log")" mono src/bin/Debug/net48/DorleLia.exe
