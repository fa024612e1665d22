/*
 * Event data holding a project file and a flag for whether the operation on it succeeded.
 */
using System;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Events;

public class FileEventArgs : EventArgs
{
    public FileEventArgs(bool success, ProjectFile file)
    {
        File = file;
        Success = success;
    }

    public ProjectFile File { get; }
    public bool Success { get; }
}
