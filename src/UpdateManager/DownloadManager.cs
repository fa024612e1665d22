/*
 * Downloads what the package server offers. A shared HttpClient makes every request against a base
 * address rebuilt from the options on each use. CheckForUpdatesAsync fetches the whole list and
 * compares the package's highest version with the caller's. DownloadAndExtractPackage streams the
 * zip to a temporary file, wipes and refills the target folder, and removes the temporary file
 * whatever happens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using MelroFen.Data;
using MelroFen.UpdateManager.Models;

namespace MelroFen.UpdateManager;

/// <summary>
/// Talks to the package server (Settings.PackageServerUrl): reads packages.json, downloads a
/// package's zip and unpacks it.
/// </summary>
public class DownloadManager
{
    private static readonly HttpClient Client = new();

    public DownloadManager(string packageName)
    {
        PackageName = packageName;
    }

    public string PackageName { get; }

    private static Uri BaseUri
    {
        get
        {
            var url = Global.Options.PackageServerUrl;
            // Relative URIs resolve against the last slash, so a base ending in ".../repo" would
            // turn "packages.json" into ".../packages.json"; the added slash keeps "repo" in the
            // path.
            return new Uri(url.EndsWith('/') ? url : url + "/");
        }
    }

    public static async Task<List<PackageInfo>> GetPackagesAsync(CancellationToken token = default)
    {
        // A null JSON body gives an empty list.
        return await Client.GetFromJsonAsync<List<PackageInfo>>(new Uri(BaseUri, "packages.json"), token) ?? new();
    }

    /// <summary>
    /// CanUpdate when the server's newest version is above current.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(Version current)
    {
        var info = (await GetPackagesAsync()).FirstOrDefault(x => x.PackageName == PackageName);
        // Versions are ordered as parsed System.Version values, so "1.10" sorts after "1.9"; a
        // package that is missing or has no versions gives null.
        var last = info?.Versions.OrderBy(x => new Version(x.Version)).LastOrDefault();
        return new UpdateCheckResult { CanUpdate = last != null && new Version(last.Version) > current, LastVersion = last };
    }

    /// <summary>
    /// Downloads the version's zip with progress (0..1), then replaces the folder's content with it.
    /// </summary>
    public async Task<ExtractedPackage> DownloadAndExtractPackage(PackageVersion version, string folder, IProgress<double>? progress, CancellationToken token)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is read in chunks below
        // and progress can be reported.
        using var response = await Client.GetAsync(new Uri(BaseUri, version.File), HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // -1 when the server sends no length; then only the final report is made.
        var length = response.Content.Headers.ContentLength ?? -1;
        // The GUID keeps parallel or repeated downloads of the same version from sharing a file.
        var zipPath = Path.Combine(Path.GetTempPath(), PackageName + "-" + version.Version + "-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(token))
            await using (var target = File.Create(zipPath))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    done += read;
                    // With a length of 200000, the first full 81920-byte read reports 0.4096.
                    if (length > 0) progress?.Report((double)done / length);
                }
            }

            // Checked before the old folder is deleted, so a cancel leaves the current install
            // intact.
            token.ThrowIfCancellationRequested();
            // The folder is emptied first so no files of the old version remain, and because
            // ExtractToDirectory fails on files that already exist.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            ZipFile.ExtractToDirectory(zipPath, folder);
            progress?.Report(1);
            return new ExtractedPackage { RelativePath = version.EntryPoint };
        }
        finally
        {
            // Runs on success, failure and cancellation alike.
            File.Delete(zipPath);
        }
    }
}
