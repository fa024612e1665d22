/*
 * Line-based request and reply over a SerialPort's BaseStream: SendCommandAsync writes the command
 * plus the port's NewLine in the port's Encoding and flushes, then ReadLineAsync reads one byte at
 * a time until the text ends with NewLine.
 */
using System;
using System.IO.Ports;
using System.Threading.Tasks;


namespace MelroFen.Data;

public static class SerialPortExtensions
{


    public static async Task<string> ReadLineAsync(this SerialPort serialPort)
    {
        Byte[] buffer = new Byte[1];
        string ret = String.Empty;
        do
        {
            int read = await serialPort.BaseStream.ReadAsync(buffer, 0, 1);
            if (read > 0)
                ret += serialPort.Encoding.GetString(buffer, 0, read);
            
        } while (!ret.EndsWith(serialPort.NewLine));
        // Strips the terminator: with NewLine "\r\n", received "OK\r\n" returns "OK".
        return ret.Substring(0,ret.Length-serialPort.NewLine.Length);
    }

    public static async Task WriteLineAsync(this SerialPort serialPort, string str)
    {
        var writer = serialPort.Encoding.GetBytes(str + serialPort.NewLine);
        await serialPort.BaseStream.WriteAsync(writer, 0, writer.Length);
        await serialPort.BaseStream.FlushAsync();
    }

    public static async Task<string> SendCommandAsync(this SerialPort serialPort, string command)
    {
        await serialPort.WriteLineAsync(command);
        return await serialPort.ReadLineAsync();
    }
}
