#!/bin/sh
# SUSTITUTO de la cola de impresión de Windows para las pruebas: arranca un CUPS propio (no toca el
# del sistema) en la carpeta CARPETA, con una cola en bruto «TicketSimulada» que deja cada trabajo
# en ARCHIVO. Escribe el pid de cupsd en CARPETA/pid; el programa y las pruebas necesitan
# CUPS_SERVER=CARPETA/cups.sock. Hace falta Debian cups-daemon y cups-client.
#   uso: cups_prueba.sh CARPETA ARCHIVO
set -e
carpeta=$(realpath -m "$1"); archivo=$(realpath -m "$2"); aqui=$(dirname "$(realpath "$0")")
mkdir -p "$carpeta/raiz" "$carpeta/spool" "$carpeta/cache" "$carpeta/estado" "$carpeta/log" "$carpeta/bin/backend"
chmod 755 "$carpeta"
for d in /usr/lib/cups/*; do [ "$(basename "$d")" = backend ] || ln -sfn "$d" "$carpeta/bin/"; done
for b in /usr/lib/cups/backend/*; do ln -sfn "$b" "$carpeta/bin/backend/"; done
install -m 700 "$aqui/archivo" "$carpeta/bin/backend/archivo"
cat > "$carpeta/cups-files.conf" <<FIN
FileDevice Yes
ServerRoot $carpeta/raiz
RequestRoot $carpeta/spool
CacheDir $carpeta/cache
StateDir $carpeta/estado
ErrorLog $carpeta/log/error_log
AccessLog $carpeta/log/access_log
PageLog $carpeta/log/page_log
ServerBin $carpeta/bin
DataDir /usr/share/cups
FIN
cat > "$carpeta/cupsd.conf" <<FIN
Listen $carpeta/cups.sock
LogLevel warn
WebInterface No
Browsing No
DefaultAuthType None
<Location />
  Order allow,deny
  Allow all
</Location>
<Policy default>
  <Limit All>
    Order deny,allow
  </Limit>
</Policy>
FIN
cupsd -f -c "$carpeta/cupsd.conf" -s "$carpeta/cups-files.conf" > "$carpeta/log/salida" 2>&1 &
echo $! > "$carpeta/pid"
export CUPS_SERVER="$carpeta/cups.sock"
i=0; until lpstat -r 2>/dev/null | grep -q "is running"; do i=$((i+1)); [ $i -lt 50 ] || exit 1; sleep 0.1; done
lpadmin -p TicketSimulada -E -v "archivo:$archivo" -m raw 2>/dev/null
