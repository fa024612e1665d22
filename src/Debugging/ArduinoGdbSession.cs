using System.Threading.Tasks;
using MelroFen.Data;

namespace MelroFen.Debugging;

/// <summary>
/// Debugs an AVR Arduino program over the selected serial port, where a gdb stub (avr8-stub)
/// answers at Options.DebuggerBaudRate. download loads the .elf through the stub first.
/// </summary>
public class ArduinoGdbSession : GdbSession
{
    public ArduinoGdbSession(string elfFile) : base("avr-gdb", elfFile)
    {
    }

    public override Task<bool> RunAsync(bool download)
    {
        return Task.Run(() =>
        {
            if (!StartGdb()) return false;
            RunCommand("-gdb-set serial baud " + Global.Options.DebuggerBaudRate);
            if (RunCommand("-target-select remote " + Global.Options.SelectedSerialPort).Status != CommandStatus.Connected) return false;
            return !download || RunCommand("-target-download").Status == CommandStatus.Done;
        });
    }
}
