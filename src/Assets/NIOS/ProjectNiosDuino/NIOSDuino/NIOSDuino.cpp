// NIOSDuino sketch: setup() runs once, loop() forever. Serial is the JTAG UART.
#include "Arduino.h"

int counter = 0;

void setup()
{
    Serial.begin(115200);
    Serial.println("Hello from NIOSDuino!");
    pinMode(0, OUTPUT);
}

void loop()
{
    digitalWrite(0, counter % 2);
    Serial.print("Count: ");
    Serial.println(counter++);
    while (Serial.available()) Serial.write(Serial.read());
    delay(1000);
}
