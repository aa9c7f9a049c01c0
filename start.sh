#!/usr/bin/env bash
# Builds the site, then serves src/ with Mono's ASP.NET (fastcgi-mono-server4) behind nginx on
# 127.0.0.1:$PORT (default 8080). Stays in the foreground; stops both servers when it ends.
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
dotnet build src/WebApp.csproj -nologo -v q
run=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit' INT TERM
cat > "$run/nginx.conf" <<CONF
daemon off;
user root;
pid $run/nginx.pid;
events {}
http {
    client_max_body_size 0;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    access_log off;
    server {
        listen 127.0.0.1:$PORT;
        root $PWD/src;
        index Default.aspx;
        location / {
            include /etc/nginx/fastcgi.conf;
            fastcgi_param PATH_INFO "";
            fastcgi_pass unix:$run/mono.sock;
        }
    }
}
CONF
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=unix:"$run/mono.sock" &
nginx -e stderr -c "$run/nginx.conf" &
wait -n
