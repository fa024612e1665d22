/*
 * Event data that wraps a single GdbEvent for the handlers that receive it.
 */
using System;
using MelroFen.Debugging;

namespace MelroFen.Events;

public class GdbEventArgs : EventArgs
{
    public GdbEventArgs(GdbEvent gdbEvent)
    {
        GdbEvent = gdbEvent;
    }

    public GdbEvent GdbEvent { get; }
}
