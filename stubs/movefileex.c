/* Stand-in for kernel32's MoveFileExW under Mono (loaded with LD_PRELOAD).
 * The agent only asks it to delete a file at the next reboot (new name NULL, DelayUntilReboot):
 * the path is recorded in $STUB_DIR/pending-deletes, and stubs/reboot.sh carries it out. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide[i] && i + 1 < size; i++)
        out[i] = wide[i] < 0x80 ? (char)wide[i] : '?';
    out[i] = 0;
}

int MoveFileExW(const uint16_t *existing, const uint16_t *newName, uint32_t flags)
{
    char from[4096], list[4096];
    const char *dir = getenv("STUB_DIR");
    narrow(existing, from, sizeof from);
    if (newName != NULL || !(flags & 4)) return 0;
    snprintf(list, sizeof list, "%s/pending-deletes", dir ? dir : ".");
    FILE *f = fopen(list, "a");
    if (!f) return 0;
    fprintf(f, "%s\n", from);
    fclose(f);
    return 1;
}
