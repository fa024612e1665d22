/*
 * Event data that carries one string to the handlers that receive it.
 */
using System;

namespace MelroFen.Events;

public class TextEventArgs : EventArgs
{
    public TextEventArgs(string text)
    {
        Text = text;
    }

    public string Text { get; }
}
