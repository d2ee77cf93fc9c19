#!/usr/bin/env bash
# Prueba el launcher como un jugador, contra el stand-in del servidor de
# actualizaciones (update-server/server.py) con el sitio de ejemplo.
# Uso: bash stubs/start.sh [carpeta de trabajo]   (PORT=18080 por defecto)
set -e
cd "$(dirname "$0")/.."
PORT=${PORT:-18080}
WORK=$(realpath -m "${1:-$(mktemp -d)}")
SITE=$WORK/site
INSTALL=$WORK/install

dotnet build src/HBLauncher -c Release
dotnet build stubs/game -c Release

# Sitio: el ejemplo, los wrappers ddraw comprimidos y el stand-in del juego.
rm -rf "$SITE"; mkdir -p "$SITE" "$INSTALL"
cp -r stubs/update-server/sample/. "$SITE"
for dir in stubs/update-server/ddraw/*/; do
    (cd "$dir" && python3 -m zipfile -c "$SITE/files/$(basename "$dir").zip" *)
done
cp "stubs/game/bin/Release/net48/HB Zendevel.exe" "$SITE/files/"

# El launcher con su .exe.config, apuntado al stand-in y a la carpeta de instalación.
OUT="src/HBLauncher/bin/Release/net48"
cp "$OUT/HB Zendevel - Launcher.exe" "$OUT/HB Zendevel - Launcher.exe.config" "$OUT/config_btn.jpg" "$INSTALL/"
sed -i -e "s#https://update.gameserver.example/#http://127.0.0.1:$PORT/#" \
       -e "s#C:\\\\Helbreath Zendevel#$INSTALL#" "$INSTALL/HB Zendevel - Launcher.exe.config"

python3 stubs/update-server/server.py "$PORT" "$SITE" 2>"$WORK/server.log" &
SERVER=$!
trap 'kill $SERVER' EXIT
sleep 1
echo "Instalación: $INSTALL"
(cd "$INSTALL" && mono "HB Zendevel - Launcher.exe")
