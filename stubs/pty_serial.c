/* Stand-in (LD_PRELOAD) para rodar o programa sem uma porta serial real: deixa o SerialPort do Mono abrir um pseudo-terminal (socat), fazendo as ioctl das linhas de modem TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC funcionarem num pty. */
/* Compilação: gcc -shared -fPIC -o stubs/pty_serial.so stubs/pty_serial.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

typedef int (*tipo_ioctl)(int, unsigned long, ...);

int ioctl(int fd, unsigned long requisicao, ...)
{
    static tipo_ioctl ioctl_real = NULL;
    va_list argumentos;
    void *argumento;
    int resultado, erro;

    va_start(argumentos, requisicao);
    argumento = va_arg(argumentos, void *);
    va_end(argumentos);

    if (ioctl_real == NULL) {
        ioctl_real = (tipo_ioctl)dlsym(RTLD_NEXT, "ioctl");
    }
    resultado = ioctl_real(fd, requisicao, argumento);
    erro = errno;

    // Um pty não tem linhas de modem: o kernel responde ENOTTY (ou EINVAL).
    if (resultado == -1 && (erro == ENOTTY || erro == EINVAL) && isatty(fd) &&
        (requisicao == TIOCMGET || requisicao == TIOCMSET || requisicao == TIOCMBIS || requisicao == TIOCMBIC)) {
        if (requisicao == TIOCMGET && argumento != NULL) {
            *(int *)argumento = 0;
        }
        errno = 0;
        return 0;
    }
    errno = erro;
    return resultado;
}
