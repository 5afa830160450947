/* Stand-in for the Windows API calls that HomeLibrary makes (kernel32, advapi32, user32), for running
 * it where Windows is not. Mono maps those DLLs to this library through HomeLibrary.dll.config.
 * A file mapping is a named POSIX shared memory block, shared between processes as on Windows.
 * The privilege calls succeed; ExitWindowsEx shuts nothing down: it appends its flags, in decimal,
 * on a line of their own to the file named by EXITWINDOWS_LOG (to standard error when that is unset). */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

/* A handle: a file mapping, or (fd -1) a process token. */
struct mapping { int fd; size_t size; };
struct view { void *address; size_t length; struct view *next; };
static struct view *views;

/* Opens (or, with create, makes) the block "/<name>"; NULL when that fails. */
static struct mapping *open_block(const char *name, int create, size_t size)
{
    char path[512];
    struct stat st;
    snprintf(path, sizeof path, "/%s", name);
    int fd = shm_open(path, O_RDWR | (create ? O_CREAT : 0), 0600);
    if (fd < 0)
        return NULL;
    if (fstat(fd, &st) != 0 || (st.st_size == 0 && (!create || ftruncate(fd, size) != 0))) {
        close(fd);
        return NULL;
    }
    struct mapping *m = malloc(sizeof *m);
    m->fd = fd;
    m->size = st.st_size ? (size_t)st.st_size : size;
    return m;
}

void *OpenFileMapping(int desiredAccess, int inheritHandle, const char *name)
{
    return open_block(name, 0, 0);
}

void *CreateFileMapping(int file, void *attributes, uint32_t protect, uint32_t sizeHigh, uint32_t sizeLow, const char *name)
{
    return open_block(name, 1, ((size_t)sizeHigh << 32) | sizeLow);
}

void *MapViewOfFile(void *mapping, uint32_t desiredAccess, uint32_t offsetHigh, uint32_t offsetLow, uint32_t bytes)
{
    struct mapping *m = mapping;
    size_t offset = ((size_t)offsetHigh << 32) | offsetLow;
    size_t length = bytes ? bytes : m->size - offset;
    if (offset + length > m->size)
        return NULL;
    void *address = mmap(NULL, length, PROT_READ | PROT_WRITE, MAP_SHARED, m->fd, offset);
    if (address == MAP_FAILED)
        return NULL;
    struct view *v = malloc(sizeof *v);
    v->address = address;
    v->length = length;
    v->next = views;
    views = v;
    return address;
}

int UnmapViewOfFile(void *address)
{
    for (struct view **p = &views; *p; p = &(*p)->next) {
        if ((*p)->address == address) {
            struct view *v = *p;
            *p = v->next;
            munmap(v->address, v->length);
            free(v);
            return 1;
        }
    }
    return 0;
}

int CloseHandle(void *handle)
{
    struct mapping *m = handle;
    if (m == NULL)
        return 0;
    if (m->fd >= 0)
        close(m->fd);
    free(m);
    return 1;
}

void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}

int OpenProcessToken(void *process, int desiredAccess, void **token)
{
    struct mapping *m = calloc(1, sizeof *m);
    m->fd = -1;
    *token = m;
    return 1;
}

int LookupPrivilegeValue(const char *systemName, const char *name, int64_t *luid)
{
    *luid = 19;
    return 1;
}

int AdjustTokenPrivileges(void *token, int disableAll, void *newState, int length, void *previousState, void *returnLength)
{
    return 1;
}

int ExitWindowsEx(int flags, int reason)
{
    const char *log = getenv("EXITWINDOWS_LOG");
    FILE *out = log ? fopen(log, "a") : stderr;
    if (out == NULL)
        return 0;
    fprintf(out, "%d\n", flags);
    if (out != stderr)
        fclose(out);
    return 1;
}
