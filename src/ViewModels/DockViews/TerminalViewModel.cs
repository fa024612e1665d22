/*
 * Starts a pseudo-terminal session in the constructor. It runs the user's $SHELL (or /bin/bash
 * when that is unset or missing), or runs the given command through /bin/sh -c, in workDir only if
 * that folder exists. When the session reports it has exited, the title gets " (exited)" once, on
 * the UI thread. Closing the tab disposes the session and removes the tab from MainDock.Terminals.
 */
using System;
using System.IO;
using AvalonStudio.Terminals;
using Dock.Model.ReactiveUI.Controls;

namespace MelroFen.ViewModels.DockViews;

/// <summary>
/// A terminal tab: a shell (or the given command) on a pseudo-terminal in workDir.
/// </summary>
public class TerminalViewModel : Document
{
    public TerminalViewModel(string title, string? command, string? workDir)
    {
        // A fresh GUID gives each terminal a unique dock Id.
        Id = "Terminal" + Guid.NewGuid().ToString("N");
        Title = title;
        var shell = Environment.GetEnvironmentVariable("SHELL");
        if (string.IsNullOrEmpty(shell) || !File.Exists(shell)) shell = "/bin/bash";
        var args = command == null ? new[] { shell } : new[] { "/bin/sh", "-c", command };
        Session = new TerminalSession(args, Directory.Exists(workDir) ? workDir : null);
        Session.Changed += () =>
        {
            // The suffix check stops repeated Changed events from appending the suffix twice.
            if (Session.HasExited && !Title.EndsWith(" (exited)"))
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Title += " (exited)");
        };
    }

    public TerminalSession Session { get; }

    public override bool OnClose()
    {
        Session.Dispose();
        global::MelroFen.Dock.MainDock.Terminals.Remove(this);
        return base.OnClose();
    }
}
