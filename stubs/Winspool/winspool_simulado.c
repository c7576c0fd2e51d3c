/*
 * SUSTITUTO de la winspool.drv de Windows (la cola de impresión) sobre CUPS.
 *
 * Zalvolin.Services.ImpresoraTickets manda los tickets en bruto (ESC/POS, CPCL) con OpenPrinter,
 * StartDocPrinter (tipo de datos «RAW»), StartPagePrinter, WritePrinter, EndPagePrinter,
 * EndDocPrinter, AbortPrinter y ClosePrinter, con la ABI de Windows (BOOL y DWORD de 32 bits,
 * cadenas UTF-16). Esta biblioteca exporta esas funciones y entrega cada trabajo terminado, tal
 * cual, a la cola de CUPS del mismo nombre (formato application/vnd.cups-raw); un trabajo abortado
 * no llega a la cola. Las colas son las que lista PrinterSettings.InstalledPrinters en Mono, que
 * también las lee de CUPS. Los errores vuelven con los códigos de Windows (1801 impresora que no
 * existe, 1804 tipo de datos distinto de RAW), que Mono entrega a Marshal.GetLastWin32Error.
 *
 * Para las pruebas, una cola en bruto que deja cada trabajo en un archivo (CUPS propio, sin tocar
 * el del sistema; el backend «archivo» está en esta misma carpeta):
 *     cupsd -f -c cupsd.conf -s cups-files.conf      (ServerBin con backend/archivo, Listen a un socket)
 *     export CUPS_SERVER=/ruta/al/socket
 *     lpadmin -p TicketSimulada -E -v archivo:/tmp/zalvolin-ticket.bin -m raw
 *
 * Compilar:   gcc -shared -fPIC -O2 -o libwinspool.so winspool_simulado.c -lcups
 * Usar (Zalvolin.exe.config junto al ejecutable):
 *     <dllmap dll="winspool.drv" target="/ruta/a/libwinspool.so" os="!windows"/>
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORTA __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

typedef struct { const WCHAR *pDocName; const WCHAR *pOutputFile; const WCHAR *pDatatype; } DOC_INFO_1W;

#define ERROR_INVALID_HANDLE        6
#define ERROR_NOT_ENOUGH_MEMORY     8
#define ERROR_INVALID_PARAMETER     87
#define ERROR_INVALID_PRINTER_NAME  1801
#define ERROR_INVALID_DATATYPE      1804
#define ERROR_SPL_NO_STARTDOC       3003
#define ERROR_PRINT_CANCELLED       63

typedef struct
{
    char cola[256];
    char *documento;
    int en_documento;
    unsigned char *datos;
    size_t largo, capacidad;
} IMPRESORA;

/* Mono lee errno como el último error de Win32 cuando la importación lleva SetLastError. */
static BOOL falla(int codigo) { errno = codigo; return 0; }

/* UTF-16 a UTF-8 (con pares sustitutos). Devuelve una cadena nueva o NULL. */
static char *utf8(const WCHAR *w)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return s;
}

static void vaciar(IMPRESORA *h)
{
    free(h->documento);
    free(h->datos);
    h->documento = NULL;
    h->datos = NULL;
    h->largo = h->capacidad = 0;
    h->en_documento = 0;
}

static BOOL abrir(const WCHAR *nombre, IMPRESORA **ph)
{
    if (!ph) return falla(ERROR_INVALID_PARAMETER);
    *ph = NULL;
    char *cola = utf8(nombre);
    if (!cola || !*cola || strlen(cola) >= sizeof((IMPRESORA *)0)->cola) { free(cola); return falla(ERROR_INVALID_PRINTER_NAME); }
    cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, cola, NULL);
    if (!dest) { free(cola); return falla(ERROR_INVALID_PRINTER_NAME); }
    cupsFreeDests(1, dest);
    IMPRESORA *h = calloc(1, sizeof *h);
    if (!h) { free(cola); return falla(ERROR_NOT_ENOUGH_MEMORY); }
    strcpy(h->cola, cola);
    free(cola);
    *ph = h;
    return 1;
}

EXPORTA BOOL OpenPrinterW(const WCHAR *nombre, IMPRESORA **ph, void *defecto) { (void)defecto; return abrir(nombre, ph); }
EXPORTA BOOL OpenPrinter(const WCHAR *nombre, IMPRESORA **ph, void *defecto) { (void)defecto; return abrir(nombre, ph); }

EXPORTA BOOL ClosePrinter(IMPRESORA *h)
{
    if (!h) return falla(ERROR_INVALID_HANDLE);
    vaciar(h);
    free(h);
    return 1;
}

static DWORD empezar(IMPRESORA *h, DWORD nivel, const DOC_INFO_1W *info)
{
    if (!h) return (DWORD)falla(ERROR_INVALID_HANDLE);
    if (nivel != 1 || !info) return (DWORD)falla(ERROR_INVALID_PARAMETER);
    char *tipo = utf8(info->pDatatype);
    int raw = tipo && strcasecmp(tipo, "RAW") == 0;
    free(tipo);
    if (!raw) return (DWORD)falla(ERROR_INVALID_DATATYPE);
    vaciar(h);
    h->documento = utf8(info->pDocName);
    h->en_documento = 1;
    return 1;   /* el número de trabajo de verdad lo da CUPS al terminar */
}

EXPORTA DWORD StartDocPrinterW(IMPRESORA *h, DWORD nivel, const DOC_INFO_1W *info) { return empezar(h, nivel, info); }
EXPORTA DWORD StartDocPrinter(IMPRESORA *h, DWORD nivel, const DOC_INFO_1W *info) { return empezar(h, nivel, info); }

EXPORTA BOOL StartPagePrinter(IMPRESORA *h)
{
    if (!h) return falla(ERROR_INVALID_HANDLE);
    return h->en_documento ? 1 : falla(ERROR_SPL_NO_STARTDOC);
}

EXPORTA BOOL EndPagePrinter(IMPRESORA *h) { return StartPagePrinter(h); }

EXPORTA BOOL WritePrinter(IMPRESORA *h, const void *datos, DWORD largo, DWORD *escritos)
{
    if (escritos) *escritos = 0;
    if (!h) return falla(ERROR_INVALID_HANDLE);
    if (!h->en_documento) return falla(ERROR_SPL_NO_STARTDOC);
    if (h->largo + largo > h->capacidad)
    {
        size_t nueva = (h->largo + largo) * 2 + 256;
        unsigned char *p = realloc(h->datos, nueva);
        if (!p) return falla(ERROR_NOT_ENOUGH_MEMORY);
        h->datos = p;
        h->capacidad = nueva;
    }
    memcpy(h->datos + h->largo, datos, largo);
    h->largo += largo;
    if (escritos) *escritos = largo;
    return 1;
}

/* El trabajo entero, de una vez, a la cola de CUPS. */
EXPORTA BOOL EndDocPrinter(IMPRESORA *h)
{
    if (!h) return falla(ERROR_INVALID_HANDLE);
    if (!h->en_documento) return falla(ERROR_SPL_NO_STARTDOC);
    const char *titulo = h->documento ? h->documento : "Zalvolin";
    int trabajo = cupsCreateJob(CUPS_HTTP_DEFAULT, h->cola, titulo, 0, NULL);
    int bien = trabajo > 0
        && cupsStartDocument(CUPS_HTTP_DEFAULT, h->cola, trabajo, titulo, CUPS_FORMAT_RAW, 1) == HTTP_STATUS_CONTINUE
        && (h->largo == 0 || cupsWriteRequestData(CUPS_HTTP_DEFAULT, (const char *)h->datos, h->largo) == HTTP_STATUS_CONTINUE);
    if (trabajo > 0)
        bien = cupsFinishDocument(CUPS_HTTP_DEFAULT, h->cola) == IPP_STATUS_OK && bien;
    if (!bien && trabajo > 0) cupsCancelJob2(CUPS_HTTP_DEFAULT, h->cola, trabajo, 0);
    vaciar(h);
    return bien ? 1 : falla(ERROR_PRINT_CANCELLED);
}

/* Lo escrito se descarta: a la cola no llega nada. */
EXPORTA BOOL AbortPrinter(IMPRESORA *h)
{
    if (!h) return falla(ERROR_INVALID_HANDLE);
    vaciar(h);
    return 1;
}
