#!/bin/sh
# Arranca Zalvolin en Linux con Mono y lo que necesita de stubs/ (en Windows no se usa nada de esto):
#  - la cultura española (es-ES: «€», 18/12/2026, «viernes»), que Mono toma de LANG;
#  - «Segoe UI», la letra de los diálogos, servida por Liberation Sans (mismas medidas que Arial;
#    con DejaVu Sans, la que Mono pondría, los textos no caben en los botones de 23 px y no se ven);
#  - los sustitutos del lector de tarjetas (stubs/Pcsc), del relé de la puerta (stubs/ReleUsbHid) y
#    de la impresora de tickets (stubs/Winspool, cola CUPS «TicketSimulada»), compilados con gcc y
#    enlazados con el dllmap de una configuración de Mono propia (MONO_CONFIG).
# Si falta Zalvolin.exe, lo compila antes. Lo que no sea de este guion pasa a Zalvolin.exe.
#   uso: ./arrancar.sh [argumentos]              (sin pantalla: xvfb-run -a ./arrancar.sh)
# Archivos de los sustitutos (se cambian con las variables):
#   ZALVOLIN_PCSC_TARJETAS  una línea con el UID es una tarjeta en el lector  (/tmp/zalvolin-tarjetas)
#   ZALVOLIN_RELE_REGISTRO  una línea por pulso del relé                       (/tmp/zalvolin-rele.log)
#   ZALVOLIN_TICKETS        los bytes de lo que se imprime en TicketSimulada   (/tmp/zalvolin-tickets.bin)
set -e
raiz=$(dirname "$(realpath "$0")")
bin="$raiz/Zalvolin/bin/Debug/net48"
[ -f "$bin/Zalvolin.exe" ] || dotnet build "$raiz/Zalvolin.sln"
sim="$bin/simuladores"
mkdir -p "$sim"

compilar() {   # compilar SALIDA FUENTE BIBLIOTECAS...
    salida="$sim/$1"; fuente="$raiz/stubs/$2"; shift 2
    [ "$salida" -nt "$fuente" ] || gcc -shared -fPIC -O2 -o "$salida" "$fuente" "$@"
}
compilar libwinscard.so Pcsc/winscard_simulado.c -Wl,-soname,libwinscard.so -lpthread
compilar librele_usb_simulado.so ReleUsbHid/rele_usb_simulado.c -ldl
compilar libwinspool.so Winspool/winspool_simulado.c -lcups

# La configuración de Mono de siempre, con «libc» por el relé (que pasa a la libc de verdad todo lo
# que no es la placa) y las dos bibliotecas de Windows por sus sustitutos.
sed -e "s|<dllmap dll=\"libc\" target=\"libc.so.6\"|<dllmap dll=\"libc\" target=\"$sim/librele_usb_simulado.so\"|" \
    -e "s|</configuration>|\t<dllmap dll=\"winscard.dll\" target=\"$sim/libwinscard.so\" os=\"!windows\"/>\n\t<dllmap dll=\"winspool.drv\" target=\"$sim/libwinspool.so\" os=\"!windows\"/>\n</configuration>|" \
    /etc/mono/config > "$sim/mono.config"

# «Segoe UI» como familia instalada (la lista de fuentes de Opciones y su «Restablecer» la buscan):
# las carpetas y reglas del sistema, con su propia caché, y Liberation Sans nombrada también así.
cat > "$sim/fuentes.conf" <<FIN
<?xml version="1.0"?>
<!DOCTYPE fontconfig SYSTEM "fonts.dtd">
<fontconfig>
  <dir>/usr/share/fonts</dir>
  <dir>/usr/local/share/fonts</dir>
  <dir prefix="xdg">fonts</dir>
  <cachedir>$sim/cache-fuentes</cachedir>
  <include ignore_missing="yes">/etc/fonts/conf.d</include>
  <match target="scan">
    <test name="family"><string>Liberation Sans</string></test>
    <edit name="family" mode="prepend"><string>Segoe UI</string></edit>
  </match>
</fontconfig>
FIN

export ZALVOLIN_PCSC_TARJETAS="${ZALVOLIN_PCSC_TARJETAS:-/tmp/zalvolin-tarjetas}"
export ZALVOLIN_RELE_REGISTRO="${ZALVOLIN_RELE_REGISTRO:-/tmp/zalvolin-rele.log}"
tickets="${ZALVOLIN_TICKETS:-/tmp/zalvolin-tickets.bin}"
touch "$ZALVOLIN_PCSC_TARJETAS"

# La impresora de tickets: un CUPS propio (no toca el del sistema) con la cola en bruto.
[ -f "$sim/cups/pid" ] && kill "$(cat "$sim/cups/pid")" 2>/dev/null || true
sh "$raiz/stubs/Winspool/cups_prueba.sh" "$sim/cups" "$tickets"
export CUPS_SERVER="$sim/cups/cups.sock"

echo "Lector: echo UID >> $ZALVOLIN_PCSC_TARJETAS | relé: $ZALVOLIN_RELE_REGISTRO | impresora TicketSimulada: $tickets"
unset LC_ALL
# Por el entorno, que hereda la copia que el programa abre al reiniciarse (al cambiar de base de
# datos o restaurar una copia); por eso la impresora queda en marcha hasta el siguiente arranque.
export LANG=es_ES.UTF-8 FONTCONFIG_FILE="$sim/fuentes.conf" MONO_CONFIG="$sim/mono.config"
exec mono "$bin/Zalvolin.exe" "$@"
