/*
 * Event data holding a project entry and a flag for whether the operation on it succeeded.
 */
using System;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Events;

public class EntryEventArgs : EventArgs
{
    public EntryEventArgs(bool success, ProjectEntry entry)
    {
        Entry = entry;
        Success = success;
    }

    public ProjectEntry Entry { get; }
    public bool Success { get; }
}
