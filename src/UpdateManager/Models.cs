using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelroFen.UpdateManager.Models;

/// <summary>
/// The package server's list (packages.json): each package with its versions, the newest last.
/// </summary>
public class PackageInfo
{
    [JsonPropertyName("packageName")] public string PackageName { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("license")] public string License { get; set; } = "";
    [JsonPropertyName("licenseUrl")] public string LicenseUrl { get; set; } = "";
    [JsonPropertyName("warning")] public string? Warning { get; set; }
    [JsonPropertyName("versions")] public List<PackageVersion> Versions { get; set; } = new();
}

public class PackageVersion
{
    [JsonPropertyName("version")] public string Version { get; set; } = "0.0.0.0";
    /// <summary>The zip, relative to the server address.</summary>
    [JsonPropertyName("file")] public string File { get; set; } = "";
    /// <summary>The program to start, relative to the folder the zip is unpacked into.</summary>
    [JsonPropertyName("entryPoint")] public string EntryPoint { get; set; } = "";
}

public class UpdateCheckResult
{
    public bool CanUpdate { get; init; }
    public PackageVersion? LastVersion { get; init; }
}

/// <summary>
/// What a download unpacked: the entry point relative to its folder.
/// </summary>
public class ExtractedPackage
{
    public string RelativePath { get; init; } = "";
}
