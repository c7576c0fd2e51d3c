/*
 * SUSTITUTO de una placa de relés USB HID («USBRelayN», V-USB 16C0:05DF) conectada por hidraw.
 *
 * Zalvolin.Infrastructure.Rele.ReleUsbHid habla con la placa a través de las funciones open,
 * ioctl y close de «libc» sobre /dev/hidraw*. Esta biblioteca se carga en su lugar (solo para
 * Zalvolin.exe, con el dllmap de Mono) y simula una placa en /dev/hidraw0; cualquier otra ruta o
 * descriptor pasa a la libc de verdad, y las demás funciones de «libc» se resuelven en ella.
 *
 * Cada pulso (orden 0xFF «cerrar canal» seguida de 0xFD «abrir canal») deja una línea
 *     SERIE CANAL MILISEGUNDOS
 * en el archivo de registro, para que una prueba lea qué relé, qué canal y cuánto duró.
 *
 * Variables de entorno (todas opcionales):
 *     ZALVOLIN_RELE_REGISTRO  archivo de registro          (/tmp/zalvolin-rele.log)
 *     ZALVOLIN_RELE_SERIE     número de serie, 5 letras   (ZLV01)
 *     ZALVOLIN_RELE_CANALES   canales de la placa, 1 a 8   (2)
 *     ZALVOLIN_RELE_NODO      ruta simulada               (/dev/hidraw0)
 *
 * Compilar:   gcc -shared -fPIC -O2 -o librele_usb_simulado.so rele_usb_simulado.c -ldl
 * Usar (Zalvolin.exe.config junto al ejecutable):
 *     <configuration>
 *       <dllmap dll="libc" target="/ruta/a/librele_usb_simulado.so" os="!windows"/>
 *     </configuration>
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <linux/hidraw.h>
#include <linux/input.h>
#include <sys/ioctl.h>

#define MAX_ABIERTOS 16

static pthread_mutex_t cerrojo = PTHREAD_MUTEX_INITIALIZER;
static int abiertos[MAX_ABIERTOS];            /* descriptores que son la placa simulada (0 = libre) */
static unsigned char estado;                  /* bit n-1 = canal n cerrado */
static struct timespec desde[9];              /* cuándo se cerró cada canal */

static int (*open_real)(const char *, int, ...);
static int (*ioctl_real)(int, unsigned long, ...);
static int (*close_real)(int);

static void enlazar(void)
{
    if (!open_real) open_real = dlsym(RTLD_NEXT, "open");
    if (!ioctl_real) ioctl_real = dlsym(RTLD_NEXT, "ioctl");
    if (!close_real) close_real = dlsym(RTLD_NEXT, "close");
}

static const char *entorno(const char *nombre, const char *defecto)
{
    const char *v = getenv(nombre);
    return v && *v ? v : defecto;
}

static int canales(void)
{
    int n = atoi(entorno("ZALVOLIN_RELE_CANALES", "2"));
    return n < 1 ? 1 : n > 8 ? 8 : n;
}

static int es_simulado(int fd)
{
    int si = 0;
    pthread_mutex_lock(&cerrojo);
    for (int i = 0; i < MAX_ABIERTOS; i++) if (fd > 0 && abiertos[i] == fd) si = 1;
    pthread_mutex_unlock(&cerrojo);
    return si;
}

static void anotar(int canal)
{
    struct timespec ahora;
    clock_gettime(CLOCK_MONOTONIC, &ahora);
    long ms = (ahora.tv_sec - desde[canal].tv_sec) * 1000L + (ahora.tv_nsec - desde[canal].tv_nsec) / 1000000L;
    FILE *f = fopen(entorno("ZALVOLIN_RELE_REGISTRO", "/tmp/zalvolin-rele.log"), "a");
    if (!f) return;
    fprintf(f, "%.5s %d %ld\n", entorno("ZALVOLIN_RELE_SERIE", "ZLV01"), canal, ms);
    fclose(f);
}

/* Órdenes de la placa: 0xFF n cierra el canal n, 0xFD n lo abre, 0xFE / 0xFC todos. */
static void orden(const unsigned char *d)
{
    int n = canales();
    pthread_mutex_lock(&cerrojo);
    for (int c = 1; c <= n; c++)
    {
        int toca = (d[1] == 0xFF || d[1] == 0xFD) ? d[2] == c : (d[1] == 0xFE || d[1] == 0xFC);
        if (!toca) continue;
        unsigned char bit = (unsigned char)(1u << (c - 1));
        if ((d[1] == 0xFF || d[1] == 0xFE) && !(estado & bit))
        {
            estado |= bit;
            clock_gettime(CLOCK_MONOTONIC, &desde[c]);
        }
        else if ((d[1] == 0xFD || d[1] == 0xFC) && (estado & bit))
        {
            estado &= (unsigned char)~bit;
            anotar(c);
        }
    }
    pthread_mutex_unlock(&cerrojo);
}

int open(const char *ruta, int flags, ...)
{
    enlazar();
    mode_t modo = 0;
    if ((flags & O_CREAT) || (flags & O_TMPFILE) == O_TMPFILE)
    {
        va_list ap;
        va_start(ap, flags);
        modo = va_arg(ap, mode_t);
        va_end(ap);
    }
    if (strcmp(ruta, entorno("ZALVOLIN_RELE_NODO", "/dev/hidraw0")) != 0)
        return open_real(ruta, flags, modo);

    /* Un descriptor de verdad (de /dev/null) para que el número no choque con otro. */
    int fd = open_real("/dev/null", O_RDWR);
    if (fd < 0) return fd;
    pthread_mutex_lock(&cerrojo);
    int i = 0;
    while (i < MAX_ABIERTOS && abiertos[i] != 0) i++;
    if (i < MAX_ABIERTOS) abiertos[i] = fd;
    pthread_mutex_unlock(&cerrojo);
    if (i == MAX_ABIERTOS) { close_real(fd); errno = EMFILE; return -1; }
    return fd;
}

int ioctl(int fd, unsigned long peticion, ...)
{
    enlazar();
    va_list ap;
    va_start(ap, peticion);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!es_simulado(fd)) return ioctl_real(fd, peticion, arg);
    if (_IOC_TYPE(peticion) != 'H') { errno = ENOTTY; return -1; }

    unsigned int largo = _IOC_SIZE(peticion);
    unsigned char *d = arg;
    switch (_IOC_NR(peticion))
    {
    case 0x03: /* HIDIOCGRAWINFO */
    {
        struct hidraw_devinfo info = { BUS_USB, 0x16C0, 0x05DF };
        memcpy(arg, &info, sizeof info);
        return 0;
    }
    case 0x04: /* HIDIOCGRAWNAME(largo) */
    {
        char nombre[64];
        int n = snprintf(nombre, sizeof nombre, "www.dcttech.com USBRelay%d", canales()) + 1;
        if ((unsigned int)n > largo) n = (int)largo;
        memcpy(d, nombre, n);
        if (n > 0) d[n - 1] = 0;
        return n;
    }
    case 0x07: /* HIDIOCGFEATURE(largo): número de informe, serie en 1-5, estado en 8 */
    {
        if (largo < 9) { errno = EINVAL; return -1; }
        const char *serie = entorno("ZALVOLIN_RELE_SERIE", "ZLV01");
        memset(d, 0, largo);
        memcpy(d + 1, serie, strnlen(serie, 5));
        pthread_mutex_lock(&cerrojo);
        d[8] = estado;
        pthread_mutex_unlock(&cerrojo);
        return 9;
    }
    case 0x06: /* HIDIOCSFEATURE(largo) */
        if (largo < 3) { errno = EINVAL; return -1; }
        orden(d);
        return (int)largo;
    default:
        errno = EINVAL;
        return -1;
    }
}

int close(int fd)
{
    enlazar();
    pthread_mutex_lock(&cerrojo);
    for (int i = 0; i < MAX_ABIERTOS; i++) if (fd > 0 && abiertos[i] == fd) abiertos[i] = 0;
    pthread_mutex_unlock(&cerrojo);
    return close_real(fd);
}
