#!/usr/bin/env bash
# Starts the SQL Server stand-in from stubs/ and runs the program once against it,
# with the settings in src/App.config, from src/ as its working folder.
set -e
cd "$(dirname "$0")"
dotnet build stubs/SqlServer
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 msbpm msbpm-pass stubs/SqlServer/catalogue.txt &
server=$!
trap 'kill $server' EXIT
for i in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null && break
    sleep 0.2
done
cd src
dotnet run
