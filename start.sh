#!/usr/bin/env bash
# Builds the program and the stand-in signing service (stubs/SigningService), starts the stand-in
# on 127.0.0.1:5080 with the key/secret demo-key/demo-secret, runs the program on the folder given
# (default: example) against it, then stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src
dotnet build stubs/SigningService
dotnet stubs/SigningService/bin/Debug/net10.0/SigningService.dll http://127.0.0.1:5080/ demo-key demo-secret &
stub=$!
trap 'kill $stub' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null; do sleep 0.2; done
KASSENSICHV_API=http://127.0.0.1:5080/api/v2 dotnet run --no-build --project src -- "${1:-example}"
