#!/bin/bash
# Stops what start.sh started (nginx, fastcgi-mono-server4, the ERA stand-ins); PostgreSQL keeps running.
RUN=${SITE_DIR:-$(cd "$(dirname "$0")" && pwd)/.site}/run
[ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -s stop 2>/dev/null
for p in "$RUN"/*.pid; do [ -f "$p" ] && kill $(cat "$p") 2>/dev/null; rm -f "$p"; done
exit 0
