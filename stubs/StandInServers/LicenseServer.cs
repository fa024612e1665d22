// Stand-in for the licence server: it always refuses. POST /activate with {"key": "..."}
// answers 403 {"valid": false, "message": ...}; no key passes.
using System.Net;

namespace StandInServers;

public class LicenseServer : StandInServer
{
    public LicenseServer(int port) : base(port)
    {
    }

    public int Requests { get; private set; }

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        await ReadBodyAsync(request);
        Requests++;
        await WriteAsync(response, 403, "{\"valid\":false,\"message\":\"This licence key is not valid.\"}");
    }
}
