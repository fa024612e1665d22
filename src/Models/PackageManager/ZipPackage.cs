/*
 * Checks for a newer package version. When one exists, it downloads and extracts the package and
 * records the extracted entry point. Returns true only on that path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using MelroFen.Data;
using MelroFen.UpdateManager;

namespace MelroFen.Models.PackageManager;

internal class ZipPackage : FilePackage
{
    public override async Task<bool> PrepareUpdateAsync()
    {
        // A new token source is made for each call, so this run can be cancelled on its own.
        CancelSource = new CancellationTokenSource();

        // With nothing installed, the check compares against 0.0.0.0.
        var newVersion = await DownloadManager.CheckForUpdatesAsync(new Version(InstalledVersion ?? "0.0.0.0"));

        try
        {
            if (newVersion.CanUpdate)
            {
                // Extraction goes to CustomDestinationFolder when it is set, otherwise to a
                // package-named folder under the packages directory.
                var database = await DownloadManager.DownloadAndExtractPackage(newVersion.LastVersion, CustomDestinationFolder ?? Path.Combine(Global.PackagesDirectory, PackageName), ParameterProgress, CancelSource.Token);

                EntryPoint = database.RelativePath;

                return true;
            }
        }
        catch (Exception ex)
        {
            // Reports the error, then continues to return false.
            Tools.ThrowError("Preparing update failed", ex);
        }

        return false;
    }
}
