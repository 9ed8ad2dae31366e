#!/usr/bin/env bash
# Arranca el ejemplo Proxy: nginx en 127.0.0.1:<puerto> delante de fastcgi-mono-server4 en <puerto>+1,
# que reenvía cada request a <URL base destino>. Al detenerlo (Ctrl+C o kill) termina los dos.
# Uso: start.sh <puerto> [URL base destino, http://127.0.0.1:8080]
set -e
DIR="$(cd "$(dirname "$0")" && pwd)"
PUERTO="${1:?Uso: start.sh <puerto> [URL base destino]}"
PUERTO_FASTCGI=$((PUERTO + 1))
export PROXY_DESTINO="${2:-http://127.0.0.1:8080}"
dotnet build "$DIR/Proxy.csproj" -nologo -v q
RUN="$(mktemp -d)"
sed -e "s#DIR_APLICACION#$DIR#; s/PUERTO_FASTCGI/$PUERTO_FASTCGI/; s/PUERTO/$PUERTO/" "$DIR/nginx.conf" > "$RUN/nginx.conf"
fastcgi-mono-server4 /applications=/:"$DIR" /socket=tcp:127.0.0.1:$PUERTO_FASTCGI < /dev/null &
FASTCGI=$!
nginx -p "$RUN" -c "$RUN/nginx.conf" -e stderr -g "daemon off;" &
NGINX=$!
trap 'kill $NGINX $FASTCGI 2>/dev/null; wait; rm -rf "$RUN"' EXIT
trap 'exit 0' INT TERM
echo "Proxy en http://127.0.0.1:$PUERTO/ hacia $PROXY_DESTINO"
wait -n
