/*
 * SUSTITUTO de la winscard.dll de Windows (PC/SC) con un lector de tarjetas simulado.
 *
 * Zalvolin.Infrastructure.Pcsc.PcscLector llama a winscard.dll con la ABI de Windows (LONG y DWORD
 * de 32 bits, SCARDCONTEXT y SCARDHANDLE del tamaño de un puntero, cadenas UTF-16 en las funciones
 * «W»), que no es la de pcsc-lite. Esta biblioteca exporta esas mismas funciones y simula un
 * lector («Lector simulado 00») en el que se «acercan» tarjetas escribiendo su UID en un archivo:
 *
 *     echo 04A1B2C3 >> /tmp/zalvolin-tarjetas
 *
 * Cada línea nueva (UID en hexadecimal, de 4 a 10 bytes) es un toque: la tarjeta queda en el lector
 * ZALVOLIN_PCSC_MS milisegundos y se retira; la siguiente no se pone hasta que el programa ha visto
 * el lector vacío. Lo que ya había en el archivo al arrancar no cuenta. La tarjeta simulada es una
 * MIFARE Classic virgen: responde a GET UID (FF CA), carga de clave y autenticación (FF 82 / FF 86,
 * con la clave de fábrica FF..FF) y lectura de bloque (FF B0, todo ceros: no lleva la marca de
 * original, así que MarcasVerificadas la rechaza). Las órdenes de escape al lector (SCardControl:
 * luz y pitido) se anotan, una por línea, en ZALVOLIN_PCSC_SENALES:
 *
 *     permitido FF00400E0401000101
 *
 * Variables de entorno (todas opcionales):
 *     ZALVOLIN_PCSC_TARJETAS  archivo con los toques           (/tmp/zalvolin-tarjetas)
 *     ZALVOLIN_PCSC_SENALES   registro de señales del lector   (/tmp/zalvolin-senales.log)
 *     ZALVOLIN_PCSC_LECTOR    nombre del lector                (Lector simulado 00)
 *     ZALVOLIN_PCSC_MS        tiempo de cada toque, en ms      (1000)
 *
 * Compilar:   gcc -shared -fPIC -O2 -Wl,-soname,libwinscard.so -o libwinscard.so winscard_simulado.c -lpthread
 * Usar: Mono busca «winscard.dll» también como libwinscard.so junto al ejecutable; si no, con un
 * dllmap en Zalvolin.exe.config:
 *     <dllmap dll="winscard.dll" target="/ruta/a/libwinscard.so" os="!windows"/>
 * El soname hace que NativeLibrary.Load("winscard.dll") (las estructuras PCI) encuentre la misma
 * biblioteca ya cargada.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORTA __attribute__((visibility("default")))

typedef int32_t LONG;
typedef uint32_t DWORD;
typedef uintptr_t MANEJADOR;
typedef uint16_t WCHAR;

typedef struct { DWORD dwProtocol; DWORD cbPciLength; } SCARD_IO_REQUEST;
EXPORTA SCARD_IO_REQUEST g_rgSCardT0Pci = { 1, sizeof(SCARD_IO_REQUEST) };
EXPORTA SCARD_IO_REQUEST g_rgSCardT1Pci = { 2, sizeof(SCARD_IO_REQUEST) };

/* Igual que SCARD_READERSTATEW de Windows (64 bytes en 64 bits). */
typedef struct
{
    const WCHAR *szReader;
    void *pvUserData;
    DWORD dwCurrentState;
    DWORD dwEventState;
    DWORD cbAtr;
    uint8_t rgbAtr[36];
} SCARD_READERSTATEW;

#define S_OK                 0
#define E_CANCELADO          ((LONG)0x80100002)
#define E_MANEJADOR          ((LONG)0x80100003)
#define E_PARAMETRO          ((LONG)0x80100004)
#define E_BUFFER_CORTO       ((LONG)0x80100008)
#define E_LECTOR_DESCONOCIDO ((LONG)0x80100009)
#define E_TIEMPO             ((LONG)0x8010000A)
#define E_SIN_TARJETA        ((LONG)0x8010000C)
#define E_PROTOCOLO          ((LONG)0x8010000F)
#define E_NO_HECHO           ((LONG)0x80100016)
#define W_TARJETA_RETIRADA   ((LONG)0x80100069)

#define ST_CHANGED  0x0002
#define ST_UNKNOWN  0x0004
#define ST_EMPTY    0x0010
#define ST_PRESENT  0x0020
#define SHARE_DIRECT 3
#define CODIGO_ESCAPE 0x003136B0u
#define INFINITO 0xFFFFFFFFu
#define MAX_CONEXIONES 32
#define MAX_COLA 64

static const uint8_t Atr[] = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00,
                               0x03, 0x06, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x6A };

static pthread_mutex_t cerrojo = PTHREAD_MUTEX_INITIALIZER;
static int iniciado;
static long leido;                               /* bytes del archivo de toques ya leídos */
static char cola[MAX_COLA][21];                  /* toques pendientes */
static int en_cola;
static int presente;                             /* hay tarjeta en el lector */
static char uid[21];                             /* la tarjeta que hay (hex) */
static unsigned toque;                           /* número del toque actual: cambia con cada tarjeta */
static struct timespec hasta;                    /* cuándo se retira */
static MANEJADOR siguiente_contexto = 1;
static MANEJADOR cancelado[64];                  /* contextos con SCardCancel pendiente */

typedef struct
{
    int usada, directa;
    unsigned toque;                              /* la tarjeta con la que se conectó */
    uint8_t clave[2][6];
    int clave_cargada[2];
    int sector;                                  /* sector autenticado, -1 ninguno */
} CONEXION;
static CONEXION conexiones[MAX_CONEXIONES];

static const char *entorno(const char *nombre, const char *defecto)
{
    const char *v = getenv(nombre);
    return v && *v ? v : defecto;
}

static const char *nombre_lector(void) { return entorno("ZALVOLIN_PCSC_LECTOR", "Lector simulado 00"); }
static const char *archivo_toques(void) { return entorno("ZALVOLIN_PCSC_TARJETAS", "/tmp/zalvolin-tarjetas"); }

static int mismo_nombre(const WCHAR *w, const char *a)
{
    if (!w) return 0;
    while (*a && *w == (WCHAR)(unsigned char)*a) { w++; a++; }
    return *a == 0 && *w == 0;
}

static long ms_desde(const struct timespec *t)
{
    struct timespec ahora;
    clock_gettime(CLOCK_MONOTONIC, &ahora);
    return (ahora.tv_sec - t->tv_sec) * 1000L + (ahora.tv_nsec - t->tv_nsec) / 1000000L;
}

/* Lo que ya había en el archivo al cargar la biblioteca no son toques. */
static void iniciar(void)
{
    if (iniciado) return;
    iniciado = 1;
    struct stat st;
    leido = stat(archivo_toques(), &st) == 0 ? (long)st.st_size : 0;
}

/* Lee las líneas completas nuevas del archivo de toques y las pone en la cola. */
static void leer_toques(void)
{
    FILE *f = fopen(archivo_toques(), "r");
    if (!f) return;
    fseek(f, 0, SEEK_END);
    long largo = ftell(f);
    if (largo < leido) leido = 0;                /* el archivo se ha vaciado */
    fseek(f, leido, SEEK_SET);
    char linea[256];
    while (fgets(linea, sizeof linea, f))
    {
        size_t n = strlen(linea);
        if (n == 0 || linea[n - 1] != '\n') break;  /* línea a medio escribir: la próxima vez */
        leido += (long)n;
        char hex[21];
        size_t k = 0, i = 0;
        while (linea[i] && isspace((unsigned char)linea[i])) i++;
        while (linea[i] && isxdigit((unsigned char)linea[i]) && k < 20) hex[k++] = (char)toupper((unsigned char)linea[i++]);
        hex[k] = 0;
        if (k >= 8 && k % 2 == 0 && en_cola < MAX_COLA) strcpy(cola[en_cola++], hex);
    }
    fclose(f);
}

/* Retira la tarjeta cuando se acaba su toque. */
static void retirar_si_toca(void)
{
    if (presente && ms_desde(&hasta) >= 0) presente = 0;
}

/* Pone la siguiente tarjeta, solo si quien vigila ya sabe que el lector está vacío. */
static void poner_si_toca(DWORD visto)
{
    if (presente || !(visto & ST_EMPTY)) return;
    leer_toques();
    if (en_cola == 0) return;
    strcpy(uid, cola[0]);
    memmove(cola[0], cola[1], sizeof cola[0] * (size_t)(--en_cola));
    presente = 1;
    toque++;
    clock_gettime(CLOCK_MONOTONIC, &hasta);
    long ms = atol(entorno("ZALVOLIN_PCSC_MS", "1000"));
    if (ms <= 0) ms = 1000;
    hasta.tv_sec += ms / 1000;
    hasta.tv_nsec += (ms % 1000) * 1000000L;
    if (hasta.tv_nsec >= 1000000000L) { hasta.tv_sec++; hasta.tv_nsec -= 1000000000L; }
}

static CONEXION *conexion(MANEJADOR h)
{
    return h >= 1 && h <= MAX_CONEXIONES && conexiones[h - 1].usada ? &conexiones[h - 1] : NULL;
}

static int tarjeta_sigue(const CONEXION *c)
{
    retirar_si_toca();
    return presente && c->toque == toque;
}

static void anotar_senal(const uint8_t *orden, DWORD largo)
{
    FILE *f = fopen(entorno("ZALVOLIN_PCSC_SENALES", "/tmp/zalvolin-senales.log"), "a");
    if (!f) return;
    const char *que = largo > 3 && orden[3] == 0x0E ? "permitido"
                    : largo > 3 && orden[3] == 0x0F ? "aviso"
                    : largo > 3 && orden[3] == 0x0D ? "denegado" : "escape";
    fprintf(f, "%s ", que);
    for (DWORD i = 0; i < largo; i++) fprintf(f, "%02X", orden[i]);
    fprintf(f, "\n");
    fclose(f);
}

/* ─────── Contexto ─────── */

EXPORTA LONG SCardEstablishContext(DWORD alcance, const void *r1, const void *r2, MANEJADOR *contexto)
{
    (void)alcance; (void)r1; (void)r2;
    if (!contexto) return E_PARAMETRO;
    pthread_mutex_lock(&cerrojo);
    iniciar();
    *contexto = siguiente_contexto++;
    pthread_mutex_unlock(&cerrojo);
    return S_OK;
}

EXPORTA LONG SCardReleaseContext(MANEJADOR contexto) { (void)contexto; return S_OK; }

EXPORTA LONG SCardCancel(MANEJADOR contexto)
{
    pthread_mutex_lock(&cerrojo);
    cancelado[contexto % 64] = contexto;
    pthread_mutex_unlock(&cerrojo);
    return S_OK;
}

EXPORTA LONG SCardListReadersW(MANEJADOR contexto, const WCHAR *grupos, WCHAR *lectores, DWORD *largo)
{
    (void)contexto; (void)grupos;
    if (!largo) return E_PARAMETRO;
    const char *n = nombre_lector();
    DWORD necesario = (DWORD)strlen(n) + 2;       /* nombre, su cero y el cero final */
    if (!lectores) { *largo = necesario; return S_OK; }
    if (*largo < necesario) { *largo = necesario; return E_BUFFER_CORTO; }
    DWORD i = 0;
    for (; n[i]; i++) lectores[i] = (WCHAR)(unsigned char)n[i];
    lectores[i++] = 0;
    lectores[i++] = 0;
    *largo = necesario;
    return S_OK;
}

/* ─────── Vigilancia ─────── */

static DWORD estado_de(const SCARD_READERSTATEW *e)
{
    if (mismo_nombre(e->szReader, "\\\\?PnP?\\Notification")) return 1u << 16;   /* un lector, siempre */
    if (!mismo_nombre(e->szReader, nombre_lector())) return ST_UNKNOWN;
    return (presente ? ST_PRESENT : ST_EMPTY) | ((toque & 0xFFFFu) << 16);
}

EXPORTA LONG SCardGetStatusChangeW(MANEJADOR contexto, DWORD espera, SCARD_READERSTATEW *estados, DWORD n)
{
    struct timespec inicio;
    clock_gettime(CLOCK_MONOTONIC, &inicio);
    for (;;)
    {
        pthread_mutex_lock(&cerrojo);
        if (cancelado[contexto % 64] == contexto)
        {
            cancelado[contexto % 64] = 0;
            pthread_mutex_unlock(&cerrojo);
            return E_CANCELADO;
        }
        retirar_si_toca();
        for (DWORD i = 0; i < n; i++)
            if (mismo_nombre(estados[i].szReader, nombre_lector())) poner_si_toca(estados[i].dwCurrentState);
        int cambio = 0;
        for (DWORD i = 0; i < n; i++)
        {
            DWORD ahora = estado_de(&estados[i]);
            int distinto = (estados[i].dwCurrentState & ~(DWORD)ST_CHANGED) != ahora;
            estados[i].dwEventState = ahora | (distinto ? ST_CHANGED : 0);
            estados[i].cbAtr = (ahora & ST_PRESENT) ? sizeof Atr : 0;
            if (ahora & ST_PRESENT) memcpy(estados[i].rgbAtr, Atr, sizeof Atr);
            cambio |= distinto;
        }
        pthread_mutex_unlock(&cerrojo);
        if (cambio) return S_OK;
        if (espera != INFINITO && ms_desde(&inicio) >= (long)espera) return E_TIEMPO;
        usleep(50000);
    }
}

/* ─────── Conexión con la tarjeta ─────── */

EXPORTA LONG SCardConnectW(MANEJADOR contexto, const WCHAR *lector, DWORD compartir, DWORD protocolos,
                           MANEJADOR *tarjeta, DWORD *activo)
{
    (void)contexto;
    if (!tarjeta || !activo) return E_PARAMETRO;
    if (!mismo_nombre(lector, nombre_lector())) return E_LECTOR_DESCONOCIDO;
    pthread_mutex_lock(&cerrojo);
    retirar_si_toca();
    LONG rc = S_OK;
    int directa = compartir == SHARE_DIRECT;
    if (!directa && !presente) rc = E_SIN_TARJETA;
    else if (!directa && !(protocolos & 3)) rc = E_PROTOCOLO;
    else
    {
        int i = 0;
        while (i < MAX_CONEXIONES && conexiones[i].usada) i++;
        if (i == MAX_CONEXIONES) rc = E_NO_HECHO;
        else
        {
            memset(&conexiones[i], 0, sizeof conexiones[i]);
            conexiones[i].usada = 1;
            conexiones[i].directa = directa;
            conexiones[i].toque = toque;
            conexiones[i].sector = -1;
            *tarjeta = (MANEJADOR)(i + 1);
            *activo = directa ? 0 : (protocolos & 2) ? 2 : 1;
        }
    }
    pthread_mutex_unlock(&cerrojo);
    return rc;
}

EXPORTA LONG SCardDisconnect(MANEJADOR tarjeta, DWORD disposicion)
{
    (void)disposicion;
    pthread_mutex_lock(&cerrojo);
    CONEXION *c = conexion(tarjeta);
    if (c) c->usada = 0;
    pthread_mutex_unlock(&cerrojo);
    return c ? S_OK : E_MANEJADOR;
}

EXPORTA LONG SCardStatusW(MANEJADOR tarjeta, WCHAR *lector, DWORD *largo_lector, DWORD *estado, DWORD *protocolo,
                          uint8_t *atr, DWORD *largo_atr)
{
    pthread_mutex_lock(&cerrojo);
    CONEXION *c = conexion(tarjeta);
    LONG rc = !c ? E_MANEJADOR : c->directa ? S_OK : tarjeta_sigue(c) ? S_OK : W_TARJETA_RETIRADA;
    if (rc == S_OK)
    {
        const char *n = nombre_lector();
        DWORD necesario = (DWORD)strlen(n) + 2;
        if (lector && largo_lector && *largo_lector >= necesario)
        {
            DWORD i = 0;
            for (; n[i]; i++) lector[i] = (WCHAR)(unsigned char)n[i];
            lector[i++] = 0;
            lector[i] = 0;
        }
        if (largo_lector) *largo_lector = necesario;
        if (estado) *estado = c->directa && !presente ? 2 : 6;   /* SCARD_ABSENT / SCARD_SPECIFIC */
        if (protocolo) *protocolo = c->directa ? 0 : 2;
        if (atr && largo_atr && *largo_atr >= sizeof Atr) memcpy(atr, Atr, sizeof Atr);
        if (largo_atr) *largo_atr = sizeof Atr;
    }
    pthread_mutex_unlock(&cerrojo);
    return rc;
}

static DWORD respuesta(uint8_t *r, DWORD cabe, const uint8_t *datos, DWORD n, uint8_t sw1, uint8_t sw2)
{
    if (cabe < n + 2) return 0;
    if (n) memcpy(r, datos, n);
    r[n] = sw1;
    r[n + 1] = sw2;
    return n + 2;
}

EXPORTA LONG SCardTransmit(MANEJADOR tarjeta, const SCARD_IO_REQUEST *pci, const uint8_t *envio, DWORD largo,
                           SCARD_IO_REQUEST *pci_recepcion, uint8_t *r, DWORD *largo_r)
{
    (void)pci; (void)pci_recepcion;
    if (!envio || !r || !largo_r || largo < 4) return E_PARAMETRO;
    pthread_mutex_lock(&cerrojo);
    CONEXION *c = conexion(tarjeta);
    LONG rc = !c ? E_MANEJADOR : c->directa ? E_NO_HECHO : tarjeta_sigue(c) ? S_OK : W_TARJETA_RETIRADA;
    if (rc == S_OK)
    {
        DWORD cabe = *largo_r, n = 0;
        static const uint8_t bloque_virgen[16];
        if (envio[0] != 0xFF) n = respuesta(r, cabe, NULL, 0, 0x6E, 0x00);
        else if (envio[1] == 0xCA)                                       /* GET UID */
        {
            uint8_t b[10];
            DWORD k = (DWORD)strlen(uid) / 2;
            for (DWORD i = 0; i < k; i++) { unsigned v; sscanf(uid + 2 * i, "%2x", &v); b[i] = (uint8_t)v; }
            n = respuesta(r, cabe, b, k, 0x90, 0x00);
        }
        else if (envio[1] == 0x82 && largo >= 11 && envio[3] < 2)         /* cargar clave */
        {
            memcpy(c->clave[envio[3]], envio + 5, 6);
            c->clave_cargada[envio[3]] = 1;
            n = respuesta(r, cabe, NULL, 0, 0x90, 0x00);
        }
        else if (envio[1] == 0x86 && largo >= 10)                        /* autenticar */
        {
            static const uint8_t fabrica[6] = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            uint8_t ranura = envio[9];
            int vale = ranura < 2 && c->clave_cargada[ranura] && memcmp(c->clave[ranura], fabrica, 6) == 0;
            c->sector = vale ? envio[7] / 4 : -1;
            n = respuesta(r, cabe, NULL, 0, vale ? 0x90 : 0x63, 0x00);
        }
        else if (envio[1] == 0xB0 && largo >= 5)                         /* leer bloque */
        {
            if (c->sector != envio[3] / 4) n = respuesta(r, cabe, NULL, 0, 0x69, 0x82);
            else n = respuesta(r, cabe, bloque_virgen, sizeof bloque_virgen, 0x90, 0x00);
        }
        else n = respuesta(r, cabe, NULL, 0, 0x6D, 0x00);
        if (n == 0) rc = E_BUFFER_CORTO;
        else *largo_r = n;
    }
    pthread_mutex_unlock(&cerrojo);
    return rc;
}

EXPORTA LONG SCardControl(MANEJADOR tarjeta, DWORD codigo, const uint8_t *entrada, DWORD largo_entrada,
                          uint8_t *salida, DWORD largo_salida, DWORD *devuelto)
{
    pthread_mutex_lock(&cerrojo);
    CONEXION *c = conexion(tarjeta);
    LONG rc = !c ? E_MANEJADOR : codigo != CODIGO_ESCAPE ? E_NO_HECHO : S_OK;
    if (rc == S_OK)
    {
        anotar_senal(entrada, largo_entrada);
        DWORD n = salida && largo_salida >= 2 ? 2 : 0;
        if (n) { salida[0] = 0x90; salida[1] = 0x00; }
        if (devuelto) *devuelto = n;
    }
    pthread_mutex_unlock(&cerrojo);
    return rc;
}
