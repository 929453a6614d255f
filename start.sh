#!/bin/bash
# Starts the plug-in in the Kaseya VSA site stand-in: builds, brings up PostgreSQL (ksubscribers), the ERA v7 and v5
# stand-ins, lays out the site in .site/www and serves it with fastcgi-mono-server4 behind nginx on loopback.
# Ports by setting: SITE_PORT (8080), FCGI_PORT (9000), ERA7_PORT (2223), ERA5_PORT (2226); SITE_DIR, DB_NAME.
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
SITE=${SITE_DIR:-$ROOT/.site}; RUN=$SITE/run; WWW=$SITE/www
SITE_PORT=${SITE_PORT:-8080}; FCGI_PORT=${FCGI_PORT:-9000}; ERA7_PORT=${ERA7_PORT:-2223}; ERA5_PORT=${ERA5_PORT:-2226}
SITE_DIR=$SITE "$ROOT/stop.sh" >/dev/null 2>&1 || true
[ "$NO_BUILD" = 1 ] || flock /tmp/solveren-build.lock dotnet build "$ROOT/Security.sln" -nologo -v q
bash "$ROOT/stubs/Era/native/build.sh"
bash "$ROOT/stubs/Kaseya/db.sh"
mkdir -p "$RUN"
ERA=$ROOT/stubs/Era/bin/Debug/net48
for s in "7.2.0 $ERA7_PORT seed-v7.json" "5.0.0 $ERA5_PORT seed-v5.json"; do
  set -- $s
  nohup mono "$ERA/EraServer.exe" --port "$2" --version "$1" --seed "$ROOT/stubs/Era/$3" > "$RUN/era-$2.log" 2>&1 &
  echo $! > "$RUN/era-$2.pid"
done
# the site: root web.config, bin/ with every assembly and the native libraries, SOLVEREN/ and the host's placeholders
rm -rf "$WWW"; mkdir -p "$WWW/bin" "$RUN/body" "$RUN/fastcgi" "$RUN/proxy"
sed -e "s|@RUN@|$RUN|g" -e "s|Database=ksubscribers|Database=${DB_NAME:-ksubscribers}|" "$ROOT/stubs/Kaseya/site/web.config" > "$WWW/web.config"
cp "$ROOT"/003_Webpages/src/bin/Debug/net48/*.dll "$ROOT"/003_Webpages/src/bin/Debug/net48/*.config "$WWW/bin/"
cp "$ROOT"/stubs/Era/native/lib/*.so "$WWW/bin/"
cp -r "$ROOT/003_Webpages/WebPages/SOLVEREN" "$WWW/SOLVEREN"
cp "$ROOT/stubs/Era/configEditor.js" "$WWW/SOLVEREN/configEngine/"
mkdir -p "$WWW/vsaPres/App_Themes/0/images/SIZE16/General" "$WWW/ManagedFiles/VSAHiddenFiles/SOLVEREN" "$WWW/ManagedFiles/VSASharedFiles/SOLVEREN"
for f in stop_offline.gif go_login.gif go.gif go_login_idle.gif SymbolStop2.png stop_checkin.gif; do
  touch "$WWW/vsaPres/App_Themes/0/images/SIZE16/General/$f"; done
touch "$WWW/ManagedFiles/VSAHiddenFiles/SOLVEREN/SOLVERENProductInstaller.exe" "$WWW/ManagedFiles/VSAHiddenFiles/SOLVEREN/solveren_install.sh"
export MONO_IOMAP=all LD_LIBRARY_PATH="$WWW/bin:$LD_LIBRARY_PATH"
# Mono's WebClient follows http_proxy: the plug-in's call to the maker's update server reaches its stand-in in nginx
http_proxy="http://127.0.0.1:$SITE_PORT" no_proxy="127.0.0.1,localhost" nohup fastcgi-mono-server4 /applications=/:"$WWW" /socket=tcp:127.0.0.1:$FCGI_PORT /printlog=True > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
sed -e "s|@RUN@|$RUN|g" -e "s|@WWW@|$WWW|g" -e "s|@PORT@|$SITE_PORT|g" -e "s|@FCGI@|$FCGI_PORT|g" -e "s|@UPDATES@|$ROOT/stubs/Updates|g" \
  "$ROOT/stubs/Kaseya/site/nginx.conf" > "$RUN/nginx.conf"
nginx -c "$RUN/nginx.conf"
for i in $(seq 1 120); do
  code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$SITE_PORT/SOLVEREN/ERAS.aspx" || true)
  [ "$code" != 000 ] && [ "$code" != 502 ] && break; sleep 1
done
echo "http://127.0.0.1:$SITE_PORT/SOLVEREN/ERAS.aspx"
