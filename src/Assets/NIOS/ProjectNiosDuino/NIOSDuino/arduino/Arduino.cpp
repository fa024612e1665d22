#include "Arduino.h"
#include <stdio.h>
#include <time.h>
#include <unistd.h>
#include <fcntl.h>
#include "system.h"
#include "io.h"

SerialPort Serial;

static uint32_t direction, output;

void pinMode(int pin, int mode)
{
    direction = mode == OUTPUT ? direction | (1u << pin) : direction & ~(1u << pin);
#ifdef PIO_0_BASE
    IOWR(PIO_0_BASE, 1, direction);
#endif
}

void digitalWrite(int pin, int value)
{
    output = value ? output | (1u << pin) : output & ~(1u << pin);
#ifdef PIO_0_BASE
    IOWR(PIO_0_BASE, 0, output);
#endif
}

int digitalRead(int pin)
{
#ifdef PIO_0_BASE
    return (IORD(PIO_0_BASE, 0) >> pin) & 1;
#else
    return (output >> pin) & 1;
#endif
}

void delay(unsigned long ms) { usleep(ms * 1000); }

unsigned long millis() { return (unsigned long)(clock() * 1000 / CLOCKS_PER_SEC); }

void SerialPort::begin(long) { fcntl(0, F_SETFL, fcntl(0, F_GETFL) | O_NONBLOCK); }

static int pending = EOF;

int SerialPort::available()
{
    if (pending == EOF) pending = getchar();
    if (pending == EOF) clearerr(stdin);
    return pending != EOF;
}

int SerialPort::read()
{
    available();
    int c = pending;
    pending = EOF;
    return c;
}

void SerialPort::write(int c) { putchar(c); fflush(stdout); }
void SerialPort::print(const char* text) { fputs(text, stdout); fflush(stdout); }
void SerialPort::print(long value) { printf("%ld", value); fflush(stdout); }
void SerialPort::println(const char* text) { printf("%s\n", text); fflush(stdout); }
void SerialPort::println(long value) { printf("%ld\n", value); fflush(stdout); }

int main()
{
    setup();
    for (;;) loop();
}
