/*
 * Stand-in for the Windows logon and service control manager (advapi32.dll, kernel32.dll), which
 * can't be had here. Built with gcc into libadvapi32.so and libkernel32.so, which Mono loads for
 * those names when this folder is on LD_LIBRARY_PATH.
 * - LogonUser accepts one account, WINAPI_STANDIN_USER with WINAPI_STANDIN_PASSWORD.
 * - The service manager keeps one record a service in WINAPI_STANDIN_DIR (else /tmp/winapi-standin):
 *   <name>.service holds the binary's path, <name>.pid the process that mono-service runs it in.
 * Refusals set the Win32 code as errno, which Mono hands on as the last error.
 */
#include <errno.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_SERVICE_EXISTS 1073
#define ERROR_LOGON_FAILURE 1326
#define SERVICE_STOPPED 1
#define SERVICE_STOP_PENDING 3
#define SERVICE_RUNNING 4

typedef struct { int type, state, accepted, exitCode, specificExitCode, checkPoint, waitHint; } SERVICE_STATUS;

static char manager[] = "service control manager";

int LogonUser(const char *user, const char *domain, const char *password, int type, int provider, void **token)
{
    const char *account = getenv("WINAPI_STANDIN_USER"), *secret = getenv("WINAPI_STANDIN_PASSWORD");
    *token = NULL;
    if (!account || !secret || strcmp(user, account) != 0 || strcmp(password, secret) != 0) {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    *token = manager;
    return 1;
}

int CloseHandle(void *handle)
{
    return 1;
}

static const char *file_of(const char *name, const char *ext)
{
    static char path[4096];
    const char *dir = getenv("WINAPI_STANDIN_DIR");
    if (!dir || !*dir)
        dir = "/tmp/winapi-standin";
    mkdir(dir, 0755);
    snprintf(path, sizeof path, "%s/%s.%s", dir, name, ext);
    return path;
}

static int read_file(const char *path, char *buffer, size_t size)
{
    FILE *f = fopen(path, "r");
    size_t n = f ? fread(buffer, 1, size - 1, f) : 0;
    if (f)
        fclose(f);
    buffer[n] = 0;
    return f != NULL;
}

/* The pid of the running service, or 0. A zombie counts as stopped. */
static int running_pid(const char *name)
{
    char text[64], stat[512];
    int pid = read_file(file_of(name, "pid"), text, sizeof text) ? atoi(text) : 0;
    if (pid <= 0 || kill(pid, 0) != 0)
        return 0;
    snprintf(text, sizeof text, "/proc/%d/stat", pid);
    if (read_file(text, stat, sizeof stat) && strrchr(stat, ')') && strrchr(stat, ')')[2] == 'Z')
        return 0;
    return pid;
}

void *OpenSCManager(const char *machine, const char *database, int desiredAccess)
{
    return manager;
}

void *CreateService(void *scm, const char *name, const char *display, int desiredAccess, int type, int start,
                    int errorControl, const char *binaryPath, const char *group, void *tag,
                    const char *dependencies, const char *account, const char *password)
{
    const char *path = file_of(name, "service");
    FILE *f;
    if (access(path, F_OK) == 0) {
        errno = ERROR_SERVICE_EXISTS;
        return NULL;
    }
    f = fopen(path, "w");
    if (!f)
        return NULL;
    fputs(binaryPath, f);
    fclose(f);
    return strdup(name);
}

void *OpenService(void *scm, const char *name, int desiredAccess)
{
    if (access(file_of(name, "service"), F_OK) != 0) {
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return NULL;
    }
    return strdup(name);
}

int StartService(void *service, int argc, const char **argv)
{
    char binary[4096], *path = binary;
    pid_t pid;
    FILE *f;
    if (!read_file(file_of(service, "service"), binary, sizeof binary)) {
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return 0;
    }
    if (running_pid(service)) {
        errno = ERROR_SERVICE_ALREADY_RUNNING;
        return 0;
    }
    if (*path == '"') {
        path++;
        path[strcspn(path, "\"")] = 0;
    }
    pid = fork();
    if (pid == 0) {
        setsid();
        freopen("/dev/null", "r", stdin);
        freopen("/dev/null", "w", stdout);
        freopen("/dev/null", "w", stderr);
        execlp("mono-service", "mono-service", "--no-daemon", path, (char *)NULL);
        _exit(127);
    }
    if (pid < 0 || !(f = fopen(file_of(service, "pid"), "w")))
        return 0;
    fprintf(f, "%d\n", (int)pid);
    fclose(f);
    return 1;
}

int QueryServiceStatus(void *service, SERVICE_STATUS *status)
{
    memset(status, 0, sizeof *status);
    status->type = 0x10;
    status->state = running_pid(service) ? SERVICE_RUNNING : SERVICE_STOPPED;
    return 1;
}

int ControlService(void *service, int control, SERVICE_STATUS *status)
{
    int pid = running_pid(service);
    if (!pid) {
        errno = ERROR_SERVICE_NOT_ACTIVE;
        return 0;
    }
    kill(pid, SIGTERM);
    QueryServiceStatus(service, status);
    status->state = SERVICE_STOP_PENDING;
    return 1;
}

int DeleteService(void *service)
{
    unlink(file_of(service, "pid"));
    if (unlink(file_of(service, "service")) != 0) {
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return 0;
    }
    return 1;
}

int CloseServiceHandle(void *handle)
{
    if (handle != manager)
        free(handle);
    return 1;
}
