/*
 * Suplente de las líneas de módem (DTR, RTS) de un puerto serial, para la báscula de prueba.
 * La báscula de prueba es un pseudoterminal de socat; Mono pone DTR y RTS al abrir el puerto y un
 * pseudoterminal no tiene esas líneas. Cargado con LD_PRELOAD, esas órdenes se dan por hechas en él;
 * lo demás pasa tal cual. Compilar: gcc -shared -fPIC -o lineas.so lineas.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long pedido, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list a;
    va_start(a, pedido);
    void *arg = va_arg(a, void *);
    va_end(a);
    if (!real) real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, pedido, arg);
    if (r == -1 && (errno == ENOTTY || errno == EINVAL)
        && (pedido == TIOCMGET || pedido == TIOCMSET || pedido == TIOCMBIS || pedido == TIOCMBIC))
    {
        if (pedido == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return r;
}
