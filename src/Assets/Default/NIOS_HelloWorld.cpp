// Nios II program: greets over the JTAG UART (stdout) and answers every line it receives (stdin).
#include <stdio.h>
#include <string.h>
#include "system.h"

int main()
{
    printf("Hello from Nios II!\n");
    fflush(stdout);

    char line[128];
    int count = 0;
    while (fgets(line, sizeof line, stdin))
    {
        count++;
        line[strcspn(line, "\r\n")] = 0;
        printf("Received %d: %s\n", count, line);
        fflush(stdout);
    }
    return 0;
}
