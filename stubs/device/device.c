/*
 * Stand-in for the Windows keyboard and mouse (User32.dll, kernel32.dll) under Mono.
 * The program's .exe.config maps those names here with <dllmap>. It has exactly the
 * functions the program imports:
 *   SetCursorPos / GetCursorPos - a cursor position kept in this process only;
 *   GetKeyState                 - byte N of the 256-byte key-state file named by the
 *                                 environment variable SAC_KEYSTATE (0x80 = key down,
 *                                 0x01 = toggled); unset or missing file = no key down;
 *   FreeConsole                 - does nothing.
 * The file is mapped read-only and shared, so writes from outside show at once.
 */
#include <fcntl.h>
#include <stdlib.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { int X, Y; } Point;

static volatile int cur_x, cur_y;

void SetCursorPos(int x, int y)
{
    cur_x = x;
    cur_y = y;
}

void GetCursorPos(Point *p)
{
    p->X = cur_x;
    p->Y = cur_y;
}

static const char *volatile mapped_path;
static const unsigned char *volatile keys;

/* Maps the file when the variable's value changes; a mapping is never unmapped, since
   another thread may still read it. */
unsigned char GetKeyState(unsigned char key)
{
    const char *path = getenv("SAC_KEYSTATE");
    if (path != mapped_path) {
        const unsigned char *m = NULL;
        int fd = path ? open(path, O_RDONLY) : -1;
        struct stat st;
        if (fd >= 0) {
            if (fstat(fd, &st) == 0 && st.st_size >= 256) {
                m = mmap(NULL, 256, PROT_READ, MAP_SHARED, fd, 0);
                if (m == MAP_FAILED)
                    m = NULL;
            }
            close(fd);
        }
        keys = m;
        mapped_path = path;
    }
    const unsigned char *k = keys;
    return k ? k[key] : 0;
}

void FreeConsole(void)
{
}
