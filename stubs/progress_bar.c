/* Stand-in for the pendant's native progress bar (GTPUServicesClient.dll): prints the message. */
#include <stdio.h>
#include <stdint.h>

int progress_bar(const uint16_t *message, unsigned int color, int percentage, int waiting)
{
    printf("[progress_bar] ");
    for (; message && *message; message++)
        putchar(*message < 128 ? *message : '?');
    printf(" (color 0x%06x, %d, %s)\n", color, percentage, waiting ? "waiting" : "done");
    fflush(stdout);
    return 0;
}
