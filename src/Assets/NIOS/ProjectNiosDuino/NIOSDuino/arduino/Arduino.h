// Arduino functions for a Nios II processor: pins are the bits of the PIO pio_0, Serial is the
// JTAG UART (stdin/stdout of the HAL).
#ifndef NIOSDUINO_ARDUINO_H
#define NIOSDUINO_ARDUINO_H

#include <stdint.h>

#define INPUT 0
#define OUTPUT 1
#define LOW 0
#define HIGH 1

void pinMode(int pin, int mode);
void digitalWrite(int pin, int value);
int digitalRead(int pin);
void delay(unsigned long ms);
unsigned long millis();

class SerialPort
{
public:
    void begin(long baud);
    int available();
    int read();
    void write(int c);
    void print(const char* text);
    void print(long value);
    void println(const char* text = "");
    void println(long value);
};

extern SerialPort Serial;

void setup();
void loop();

#endif
