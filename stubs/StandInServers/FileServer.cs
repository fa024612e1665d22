// Stand-in for the changelog and package servers: serves the files of one folder over HTTP GET
// (the changelog's Markdown; the package list packages.json and the packages' zips; a NAME.zip
// that is no file is packed from the folder NAME).
using System.IO.Compression;
using System.Net;

namespace StandInServers;

public class FileServer : StandInServer
{
    private readonly string _root;

    public FileServer(int port, string root) : base(port)
    {
        _root = Path.GetFullPath(root);
    }

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var relative = Uri.UnescapeDataString(request.Url!.AbsolutePath).TrimStart('/');
        var path = Path.GetFullPath(Path.Combine(_root, relative));
        var folder = Path.ChangeExtension(path, null);
        if (path.StartsWith(_root) && !File.Exists(path) && path.EndsWith(".zip") && Directory.Exists(folder))
        {
            path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            ZipFile.CreateFromDirectory(folder, path);
            try
            {
                await SendAsync(response, path);
            }
            finally
            {
                File.Delete(path);
            }

            return;
        }

        if (request.HttpMethod != "GET" || !path.StartsWith(_root) || !File.Exists(path))
        {
            await WriteAsync(response, 404, "not found", "text/plain");
            return;
        }

        response.ContentType = Path.GetExtension(path) switch
        {
            ".json" => "application/json",
            ".md" => "text/markdown; charset=utf-8",
            _ => "application/octet-stream"
        };
        await SendAsync(response, path);
    }

    private static async Task SendAsync(HttpListenerResponse response, string path)
    {
        await using var file = File.OpenRead(path);
        response.ContentLength64 = file.Length;
        await file.CopyToAsync(response.OutputStream);
    }
}
