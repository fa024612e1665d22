/*
 * Holds a package's name, version and entry point as plain settable properties, with no behaviour
 * of its own.
 */
using System;
using System.Text.Json.Serialization;
using Avalonia.Media.Imaging;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.UpdateManager;
using MelroFen.UpdateManager.Models;

namespace MelroFen.Models.PackageManager;

public class PackageDatabase
{
    public string PackageName { get; set; }
    public string Version { get; set; }
    public string EntryPoint { get; set; }
}
