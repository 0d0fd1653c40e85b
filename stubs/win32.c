/* Stand-in for the Windows API (kernel32, user32, ole32) under Mono off Windows; it is not Windows.
 * Only the functions that Program calls, each doing its work in this process. */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/resource.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
static __thread unsigned last_error;

unsigned GetLastError(void) { return last_error; }

int lstrlenA(const char *s) { return s ? (int)strlen(s) : 0; }
int lstrlenW(const WCHAR *s) { int n = 0; while (s && s[n]) n++; return n; }
char *lstrcpyA(char *to, const char *from) { return strcpy(to, from); }
WCHAR *lstrcpyW(WCHAR *to, const WCHAR *from) { return memcpy(to, from, (lstrlenW(from) + 1) * sizeof(WCHAR)); }
int lstrcmpA(const char *a, const char *b) { return strcmp(a, b); }
int lstrcmpiA(const char *a, const char *b) { return strcasecmp(a, b); }

/* The ANSI code page (0) is UTF-8 here. Length -1 takes the terminator too; 0 when the result does not fit. */
int MultiByteToWideChar(unsigned codePage, unsigned flags, const char *from, int length, WCHAR *to, int size)
{
    const unsigned char *s = (const unsigned char *)from;
    int n = 0;
    if (length < 0) length = (int)strlen(from) + 1;
    for (int i = 0; i < length;) {
        unsigned c = s[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= 0xFF >> (more ? more + 2 : 0);
        while (more-- > 0 && i < length) c = c << 6 | (s[i++] & 0x3F);
        int count = c >= 0x10000 ? 2 : 1;
        WCHAR units[2] = { (WCHAR)c };
        if (count == 2) units[0] = (WCHAR)(0xD7C0 + (c >> 10)), units[1] = (WCHAR)(0xDC00 | (c & 0x3FF));
        if (size) {
            if (n + count > size) return 0;
            memcpy(to + n, units, count * sizeof(WCHAR));
        }
        n += count;
    }
    return n;
}

void *CoTaskMemAlloc(unsigned size) { return malloc(size); }
void CoTaskMemFree(void *p) { free(p); }

void *GetCurrentThread(void) { return (void *)(intptr_t)-2; }
int SetThreadPriority(void *thread, int priority)
{
    return setpriority(PRIO_PROCESS, (id_t)syscall(SYS_gettid), -priority) == 0;
}
unsigned GetTickCount(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (unsigned)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}
void Sleep(unsigned ms) { struct timespec t = { ms / 1000, ms % 1000 * 1000000L }; nanosleep(&t, NULL); }
unsigned GetCurrentProcessId(void) { return (unsigned)getpid(); }

/* Handles: an event, or a mutex whose path is set only when this handle made the named object. */
enum { EVENT = 1, MUTEX };
typedef struct { int kind; pthread_mutex_t lock; pthread_cond_t cond; int manual, set; } Event;
typedef struct { int kind; char *path; } Mutex;

void *CreateEventW(void *security, int manual, int initial, const WCHAR *name)
{
    Event *e = calloc(1, sizeof *e);
    pthread_cond_init(&e->cond, NULL);
    pthread_mutex_init(&e->lock, NULL);
    e->kind = EVENT;
    e->manual = manual;
    e->set = initial;
    return e;
}

int SetEvent(void *handle)
{
    Event *e = handle;
    pthread_mutex_lock(&e->lock);
    e->set = 1;
    pthread_cond_broadcast(&e->cond);
    pthread_mutex_unlock(&e->lock);
    return 1;
}

/* 0 (WAIT_OBJECT_0) when signalled, 258 (WAIT_TIMEOUT) when ms pass first; 0xFFFFFFFF waits for ever. */
unsigned WaitForSingleObject(void *handle, unsigned ms)
{
    Event *e = handle;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    long ns = until.tv_nsec + ms % 1000 * 1000000L;
    until.tv_sec += ms / 1000 + ns / 1000000000L;
    until.tv_nsec = ns % 1000000000L;
    pthread_mutex_lock(&e->lock);
    int waited = 0;
    while (!e->set && waited != ETIMEDOUT)
        waited = ms == 0xFFFFFFFFu ? pthread_cond_wait(&e->cond, &e->lock) : pthread_cond_timedwait(&e->cond, &e->lock, &until);
    int signalled = e->set;
    if (signalled && !e->manual) e->set = 0;
    pthread_mutex_unlock(&e->lock);
    return signalled ? 0 : 258;
}

/* A named object is a file of that name in the temp folder, so another process can make it;
 * if it exists, GetLastError gives 183. */
void *CreateMutexA(void *security, int initialOwner, const char *name)
{
    Mutex *m = calloc(1, sizeof *m);
    m->kind = MUTEX;
    last_error = 0;
    if (name && *name) {
        const char *dir = getenv("TMPDIR");
        char path[4096];
        snprintf(path, sizeof path, "%s/%s", dir && *dir ? dir : "/tmp", name);
        int fd = open(path, O_CREAT | O_EXCL | O_WRONLY, 0644);
        if (fd >= 0) { close(fd); m->path = strdup(path); }
        else if (errno == EEXIST) last_error = 183; /* ERROR_ALREADY_EXISTS */
        else { free(m); last_error = 123; return NULL; } /* ERROR_INVALID_NAME */
    }
    return m;
}

int CloseHandle(void *handle)
{
    if (!handle) { last_error = 6; return 0; } /* ERROR_INVALID_HANDLE */
    if (*(int *)handle == MUTEX) {
        Mutex *m = handle;
        if (m->path) unlink(m->path);
        free(m->path);
    } else {
        Event *e = handle;
        pthread_cond_destroy(&e->cond);
        pthread_mutex_destroy(&e->lock);
    }
    free(handle);
    return 1;
}

/* Windows: a table in this process, in creation order; a window's handle is its index + 1. */
#define MAX_WINDOWS 1024
static struct { int alive, id; uintptr_t parent; unsigned thread; char cls[256]; } windows[MAX_WINDOWS];
static uintptr_t window_count;
static pthread_mutex_t table = PTHREAD_MUTEX_INITIALIZER;
#define W(h) windows[(uintptr_t)(h) - 1]

static int valid(void *h) { return (uintptr_t)h >= 1 && (uintptr_t)h <= window_count && W(h).alive; }

/* The first live window after `after` whose parent is `parent`, or 0. */
static uintptr_t next_window(uintptr_t after, uintptr_t parent)
{
    pthread_mutex_lock(&table);
    uintptr_t h = after + 1;
    while (h <= window_count && !(W(h).alive && W(h).parent == parent)) h++;
    pthread_mutex_unlock(&table);
    return h <= window_count ? h : 0;
}

static void destroy(uintptr_t h)
{
    W(h).alive = 0;
    for (uintptr_t child = 1; child <= window_count; child++)
        if (W(child).alive && W(child).parent == h) destroy(child);
}

void *CreateWindowExW(unsigned exStyle, const WCHAR *cls, const WCHAR *title, unsigned style, int x, int y,
                      int width, int height, void *parent, void *menu, void *instance, void *param)
{
    pthread_mutex_lock(&table);
    uintptr_t h = window_count < MAX_WINDOWS ? ++window_count : 0;
    if (h) {
        W(h).alive = 1;
        W(h).parent = (uintptr_t)parent;
        W(h).id = (int)(intptr_t)menu;
        W(h).thread = (unsigned)syscall(SYS_gettid);
        int i = 0;
        for (; cls[i] && i < 255; i++) W(h).cls[i] = cls[i] < 0x80 ? (char)cls[i] : '?';
        W(h).cls[i] = 0;
    }
    pthread_mutex_unlock(&table);
    return (void *)h;
}

int EnumWindows(int (*callback)(void *, int), int lParam)
{
    for (uintptr_t h = next_window(0, 0); h; h = next_window(h, 0))
        if (!callback((void *)h, lParam)) return 0;
    return 1;
}

/* GW_CHILD (5): the first child; GW_HWNDNEXT (2): the next sibling. */
void *GetWindow(void *h, unsigned cmd)
{
    if (!valid(h)) return NULL;
    return (void *)(cmd == 5 ? next_window(0, (uintptr_t)h) : cmd == 2 ? next_window((uintptr_t)h, W(h).parent) : 0);
}

int GetClassNameA(void *h, char *name, int size)
{
    if (!valid(h) || size <= 0) return 0;
    snprintf(name, size, "%s", W(h).cls);
    return (int)strlen(name);
}

int GetDlgCtrlID(void *h) { return valid(h) ? W(h).id : 0; }
int IsWindow(void *h) { return valid(h); }

unsigned GetWindowThreadProcessId(void *h, unsigned *processId)
{
    if (!valid(h)) return 0;
    if (processId) *processId = (unsigned)getpid();
    return W(h).thread;
}

/* WM_CLOSE (0x10) destroys the window; BM_CLICK (0xF5) on a button ends its dialog. */
int SendMessageW(void *h, unsigned msg, unsigned wParam, int lParam)
{
    pthread_mutex_lock(&table);
    if (valid(h) && msg == 0x10) destroy((uintptr_t)h);
    else if (valid(h) && msg == 0xF5 && !strcasecmp(W(h).cls, "Button") && valid((void *)W(h).parent))
        destroy(W(h).parent);
    pthread_mutex_unlock(&table);
    return 0;
}
