/*
 * Drives a serial logic analyzer through static state: the setter methods encode trigger, divider,
 * sample, delay and channel settings into byte arrays and a flag byte, and RunAsync sends them
 * over the serial monitor's current port as five-byte commands, followed by a one-byte run
 * command. Incoming bytes reach Received, which appends them to DataBuffer while ReceiveEnable is
 * set. When enough bytes arrive, DataComplete converts the buffer to VCD lines and hands them to
 * the logic analyzer view. RunAsync does not return until ReceiveEnable is cleared, so the setters
 * must be called before it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Simulator;

namespace MelroFen.LogicAnalyzer
{
    class OlsInterface
    {
        /// <summary>
        /// These are hardware limits that SetHardware overwrites. MaxFreq is the base clock divided
        /// down in DataComplete, and MaxChannels caps which enable bits SetTrigger sets.
        /// </summary>
        public static int MaxFreq = 150000000;
        public static int MaxSamples = 5000;
        public static int MaxChannels = 32;

        /// <summary>
        /// These are four bytes of per-channel trigger bits. Channel n is bit n % 8 of byte n / 8.
        /// The mask starts all zero.
        /// </summary>
        private static readonly byte[] TriggerEnable = new byte[4];
        private static readonly byte[] TriggerValue =
        {
            0xFF, 0xFF, 0xFF, 0xFF
        };
        
        //Trigger edge
        private static byte _triggerEdge = 0;
        private static int _triggerChannel = 0;
        private static int _triggerRising = 0;
        
        /// <summary>
        /// Holds divider minus one as three little-endian bytes. _dividerInt keeps the undivided
        /// value used for the sample period.
        /// </summary>
        private static readonly byte[] Divider = new byte[3];
        private static int _dividerInt = 1;
        /// <summary>
        /// The default count of 100 is stored little-endian, so 0x64 is in the first byte.
        /// </summary>
        private static readonly byte[] Samples =
        {
            0x64, 0x0, 0x0, 0x0
        };
        
        private static readonly byte[] DelaySamples =
        {
            8, 0, 0, 0
        };
        /// <summary>
        /// Multiplied by UsedGroups in Received, this gives the byte count that ends a capture, for
        /// example 100 × 4 = 400.
        /// </summary>
        private static int _samplesInt = 100;

        /// <summary>
        /// Bits 2 to 5 are the group bits that EnableChannels rewrites. The other bits are kept by
        /// its 0xC3 mask.
        /// </summary>
        private static byte _flags = 0x00;
        private static TimeSpan _lastData;

        public static bool[] UseChannel =
        {
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true
        };

        /// <summary>
        /// Has one entry per group of eight channels. An entry is true when at least one channel in
        /// that group is enabled.
        /// </summary>
        public static bool[] UseGroup =
        {
            true,
            true,
            true,
            true
        };

        public static int UsedGroups = 4;
        /// <summary>
        /// Gates Received and keeps RunAsync's wait loop running. Clearing it ends a capture.
        /// </summary>
        public static bool ReceiveEnable = false;

        public static List<byte> DataBuffer = new();
        
        /// <summary>
        /// Each configuration command is an opcode byte followed by four argument bytes, which are
        /// written in a fixed sequence before the single run byte.
        /// </summary>
        public static async Task RunAsync()
        {
            if (MainDock.SerialMonitor.CurrentPort != null)
            {
                Tools.WriteLine("Reset", ConsoleColor.White);
                
                var reset = new byte[]
                {
                    0x00,
                    0x00,
                    0x00,
                    0x00,
                    0x00
                };
                
                PrintArray(reset);
                
                MainDock.SerialMonitor.CurrentPort.Write(reset, 0, 5);

                
                Tools.WriteLine("Samples", ConsoleColor.White);
                var smpl = new byte[]
                {
                    0x83,
                    Samples[0],
                    Samples[1],
                    Samples[2],
                    Samples[3]
                };
                PrintArray(smpl);
                MainDock.SerialMonitor.CurrentPort.Write(smpl, 0, 5);


                
                Tools.WriteLine("Delay", ConsoleColor.White);

                var delay = new byte[]
                {
                    0x84,
                    DelaySamples[0],
                    DelaySamples[1],
                    DelaySamples[2],
                    DelaySamples[3]
                };
                
                
                PrintArray(delay);
                MainDock.SerialMonitor.CurrentPort.Write(delay, 0, 5);

                
                Tools.WriteLine("Mask", ConsoleColor.White);
                var mask = new byte[]
                {
                    0xC0,
                    TriggerEnable[0],
                    TriggerEnable[1],
                    TriggerEnable[2],
                    TriggerEnable[3]
                };
                PrintArray(mask);
                
                MainDock.SerialMonitor.CurrentPort.Write(mask, 0, 5);

                
                Tools.WriteLine("Values", ConsoleColor.White);
                var values = new byte[]
                {
                    0xC1,
                    TriggerValue[0],
                    TriggerValue[1],
                    TriggerValue[2],
                    TriggerValue[3]
                };
                PrintArray(values);
                MainDock.SerialMonitor.CurrentPort.Write(values, 0, 5);
                
                //Edge detection
                Tools.WriteLine("Trigger", ConsoleColor.White);
                var edge = new byte[]
                {
                    0xC3,
                    _triggerEdge,
                    0x0,
                    0x0,
                    0x0,
                };
                PrintArray(edge);

                MainDock.SerialMonitor.CurrentPort.Write(edge, 0, 5);

                Tools.WriteLine("Divider", ConsoleColor.White);
                var divider = new byte[]
                {
                    0x80,
                    Divider[0],
                    Divider[1],
                    Divider[2],
                    0x0
                };

                PrintArray(divider);
                
                MainDock.SerialMonitor.CurrentPort.Write(divider, 0, 5);

                Tools.WriteLine("Flags", ConsoleColor.White);
                var flags = new byte[]
                {
                    0x82,
                    _flags,
                    0x0,
                    0x0,
                    0x0,
                };
                PrintArray(flags);
                
                MainDock.SerialMonitor.CurrentPort.Write(flags, 0, 5);
                
                Tools.WriteLine("Run", ConsoleColor.White);
                var run = new byte[]
                {
                    0x01
                };
                
                // The buffer is cleared and receiving is enabled before the run byte is written,
                // so bytes that arrive right after it are kept and no stale data from a previous
                // capture is mixed in.
                DataBuffer.Clear();
                ReceiveEnable = true;
                
                PrintArray(run);
                MainDock.SerialMonitor.CurrentPort.Write(run, 0, 1);
                
                Tools.WriteLine("Receive", ConsoleColor.White);
                // Polls every 100 ms until Received or DataComplete clears the flag. If too few
                // bytes arrive, this loop does not end on its own.
                while (ReceiveEnable)
                    await Task.Delay(100);
            }
            else Tools.ThrowError("No Serial Port Selected!");
        }

        private static void PrintArray(byte[] data)
        {
            foreach (var dat in data)
            {
            }
        }

        /// <summary>
        /// Records the arrival time for every call, but buffers bytes only while a capture is
        /// active.
        /// </summary>
        public static void Received(byte[] data)
        {
            _lastData = DateTime.Now.TimeOfDay;

            if (ReceiveEnable)
            {
                DataBuffer.AddRange(data);
                // Completion uses the count of used groups, so disabling groups lowers the byte
                // target. For example, 100 samples with 2 groups completes at 200 bytes. An
                // over-long last chunk is kept whole.
                if (DataBuffer.Count >= _samplesInt * UsedGroups)
                {
                    ReceiveEnable = false;
                    DataComplete();
                }
            }
        }

        public static void DataComplete()
        {
            ReceiveEnable = false;
            Tools.WriteLine("Data " + DataBuffer.Count, ConsoleColor.White);
            // The second argument is the sample period in units of 10^-15 s. With MaxFreq
            // 150000000 and divider 3, the integer division gives 50000000 Hz, and 10^15 /
            // 50000000 = 20000000.
            var lines = OlsDecoder.ConvertToVcdLines(DataBuffer.ToArray(),
                (long)(Math.Pow(10, 15) / (MaxFreq/_dividerInt)));
            MainDock.LogicAnalyzer.Update(lines);
        }

        /// <summary>
        /// Both arrays must hold at least 32 entries, because every index from 0 to 31 is read.
        /// </summary>
        public static void SetTrigger(bool[] trigEnable, bool[] trigValue)
        {
            for (int i = 0; i < 4; i++)
            {
                TriggerEnable[i] = 0;
                TriggerValue[i] = 0;
                
                for (int k = 0; k < 8; k++)
                {
                    // For example, channel 10 enabled gives i = 1 and k = 2, which adds 4 to
                    // TriggerEnable[1]. Channels at or above MaxChannels never set an enable bit,
                    // but their value bits are still set.
                    TriggerEnable[i] += (byte)((trigEnable[i * 8 + k] && (i * 8 + k) < MaxChannels) ? 1 << k : 0);
                    TriggerValue[i] += (byte)((trigValue[i * 8 + k]) ? 1 << k : 0);
                }
            }
        }
        
        //0-Falling
        //1-Rising
        public static void SetTriggerEdge(int channel, int edge)
        {
            _triggerChannel = channel;
            _triggerRising = edge;
            
            // The channel sits in the low bits and the edge adds 32, so channel 3 with a rising
            // edge (1) gives 35, or 0x23. A channel of 32 or more would overlap the edge bit.
            _triggerEdge = (byte)((channel) + (edge) * (0b00100000));
        }
        
        public static void SetDivider(int div)
        {
            // The stored value is one less than the divider. For example, div = 3 gives a = 2 and
            // Divider = {2, 0, 0}, and a divider of 1 encodes as all zeros.
            int a = div - 1;
            
            Divider[0] = (byte)((a & 0x0000FF) >> 0);
            Divider[1] = (byte)((a & 0x00FF00) >> 8);
            Divider[2] = (byte)((a & 0xFF0000) >> 16);
            _dividerInt = div;
        }

        public static void SetSamples(int sam, int delaySam = 0)
        {
            int sam4g = sam;
            // The delay field holds the samples left after delaySam. For example, sam = 100 and
            // delaySam = 20 give 80, or 0x50, and the default delaySam of 0 makes it equal to sam.
            int del4g = sam4g - delaySam;
            Tools.WriteLine("Set Samples " + sam, ConsoleColor.White);
            _samplesInt = sam;

            // Both counts are split into four little-endian bytes, so 100 becomes {0x64, 0, 0, 0}.
            Samples[0] = (byte)((sam4g & 0x000000FF) >> 0);
            Samples[1] = (byte)((sam4g & 0x0000FF00) >> 8);
            Samples[2] = (byte)((sam4g & 0x00FF0000) >> 16);
            Samples[3] = (byte)((sam4g & 0xFF000000) >> 24);

            DelaySamples[0] = (byte)((del4g & 0x000000FF) >> 0);
            DelaySamples[1] = (byte)((del4g & 0x0000FF00) >> 8);
            DelaySamples[2] = (byte)((del4g & 0x00FF0000) >> 16);
            DelaySamples[3] = (byte)((del4g & 0xFF000000) >> 24);
        }

        /// <summary>
        /// The array must hold at least 32 entries. It replaces UseChannel by reference rather than
        /// being copied.
        /// </summary>
        public static void EnableChannels(bool[] channel)
        {
            UsedGroups = 0;
            UseChannel = channel;
            
            // Clears bits 2 to 5 so that each group bit below is added to zero. This lets += act
            // like setting the bit.
            _flags &= 0xC3;
            
            var allZero = false;
            for (var i = 0; i < 8; i++)
            {
                if (!channel[i]) continue;
                allZero = true;
                break;
            }

            // A group with no enabled channel gets its bit (1 << 2 for channels 0–7) set in the
            // flags and is not counted in UsedGroups. The same pattern repeats below with bits 3,
            // 4 and 5.
            _flags += (byte)((allZero) ? 0x00 : (1 << 2));
            UseGroup[0] = allZero;
            if (allZero) UsedGroups++;

            allZero = false;
            for (var i = 8; i < 16; i++)
            {
                if (!channel[i]) continue;
                allZero = true;
                break;
            }
            _flags += (byte)((allZero) ? 0x00 : (1 << 3));
            UseGroup[1] = allZero;
            if (allZero) UsedGroups++;

            allZero = false;
            for (var i = 16; i < 24; i++)
            {
                if (!channel[i]) continue;
                allZero = true;
                break;
            }
            _flags += (byte)((allZero) ? 0x00 : (1 << 4));
            UseGroup[2] = allZero;
            if (allZero) UsedGroups++;

            allZero = false;
            for (var i = 24; i < 32; i++)
            {
                if (!channel[i]) continue;
                allZero = true;
                break;
            }
            _flags += (byte)((allZero) ? 0x00 : (1 << 5));
            UseGroup[3] = allZero;
            if (allZero) UsedGroups++;
        }

        /// <summary>
        /// Changes only the limits. The encoded trigger, divider and sample bytes are not
        /// recomputed.
        /// </summary>
        public static void SetHardware(int freq, int sam, int channels)
        {
            MaxFreq = freq;
            MaxSamples = sam;
            MaxChannels = channels;
        }
    }
}
