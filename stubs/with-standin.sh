#!/usr/bin/env bash
# Runs a command with the stand-in (stubs/StandIn, no part of the product) in front of it: the
# public job hosts are served from a site folder through an HTTPS proxy, and a plain stand-in for
# the Ollama server listens on 127.0.0.1:11434.
#   stubs/with-standin.sh <command> [args...]
# Serves stubs/site, or $STANDIN_SITE when set; the proxy port is $STANDIN_PORT (default 18080).
# Exits with the command's exit code.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
site=$(cd "${STANDIN_SITE:-$here/site}" && pwd)
port=${STANDIN_PORT:-18080}
state=$(mktemp -d)

dotnet build "$here/StandIn" -c Release -o "$state/bin" --nologo -v quiet >"$state/build.log" 2>&1 || { cat "$state/build.log"; exit 1; }
dotnet "$state/bin/StandIn.dll" --site "$site" --port "$port" --ca-file "$state/ca.pem" \
    --models "${STANDIN_MODELS:-nomic-embed-text,llama3.2:3b,gpt-oss:20b}" >"$state/standin.log" 2>&1 &
pid=$!
stop() { kill "$pid" 2>/dev/null || true; wait "$pid" 2>/dev/null || true; rm -rf "$state"; }
trap stop EXIT
for _ in $(seq 1 300); do
    [ -s "$state/ca.pem" ] && break
    kill -0 "$pid" 2>/dev/null || { cat "$state/standin.log"; exit 1; }
    sleep 0.1
done
[ -s "$state/ca.pem" ] || { echo "stand-in did not start" >&2; cat "$state/standin.log"; exit 1; }

export HTTPS_PROXY="http://127.0.0.1:$port" HTTP_PROXY="http://127.0.0.1:$port"
export NO_PROXY="127.0.0.1,localhost" SSL_CERT_FILE="$state/ca.pem" STANDIN_SITE="$site"
set +e
"$@"
code=$?
set -e
exit "$code"
