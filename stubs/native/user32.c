/* Stand-in for user32's LockWorkStation on Linux, which has no Windows session to lock: it records
 * the lock as a line "LockWorkStation" in $LORVITOR_STARTED (default /tmp/lorvitor-started.log),
 * as the Windows program stand-ins record their starts, and returns TRUE. No other user32 import is
 * here, so those calls still fail as before. */
#include <stdio.h>
#include <stdlib.h>

int LockWorkStation(void) {
    const char *log = getenv("LORVITOR_STARTED");
    FILE *file = fopen(log && *log ? log : "/tmp/lorvitor-started.log", "a");
    if (!file) return 0;
    fputs("LockWorkStation\n", file);
    fclose(file);
    return 1;
}
