#!/usr/bin/env bash
# Starts the starter on $DISPLAY with the stand-ins (see README): builds it into run/base with an
# up-to-date stand-in installation, serves run/server on 127.0.0.1:8000, runs mono Starter.exe
# with the given arguments, then stops the server.
set -euo pipefail
cd "$(dirname "$0")/.."
base=run/base
server=run/server
dotnet build -nologo -v q src/Starter.csproj -o $base
dotnet build -nologo -v q stubs/Updater.csproj -o $server
mkdir -p $base/jre/bin
[ -e $base/jre/bin/java.exe ] || gcc -o $base/jre/bin/java.exe stubs/java.c
: > $base/CobolCompiler.jar
printf 'jre=17\ncompiler=1.0\n' > $base/versions.properties
printf 'jre=17\ncompiler=%s\nupdater=Updater.exe\n' "${REMOTE_COMPILER:-1.0}" > $server/versions.properties
if [ "${INSTALL:-yes}" = no ]; then
  rm $base/jre/bin/java.exe $base/CobolCompiler.jar
fi
if [ "${SERVER:-on}" != off ]; then
  python3 -m http.server 8000 --bind 127.0.0.1 --directory $server > /dev/null 2>&1 &
  trap "kill $!" EXIT
  sleep 1
fi
mono $base/Starter.exe "$@"
