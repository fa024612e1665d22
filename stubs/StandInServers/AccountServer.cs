// Stand-in for the account sign-in: accepts the one account it was started with and refuses
// every other. POST with {"email": "...", "password": "..."} answers 200 or 401.
using System.Net;
using System.Text.Json;

namespace StandInServers;

public class AccountServer : StandInServer
{
    private readonly string _email;
    private readonly string _password;

    public AccountServer(int port, string email, string password) : base(port)
    {
        _email = email;
        _password = password;
    }

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var body = JsonDocument.Parse(await ReadBodyAsync(request));
        var email = body.RootElement.TryGetProperty("email", out var e) ? e.GetString() : null;
        var password = body.RootElement.TryGetProperty("password", out var p) ? p.GetString() : null;
        if (request.HttpMethod == "POST" && string.Equals(email, _email, StringComparison.OrdinalIgnoreCase) && password == _password)
            await WriteAsync(response, 200, JsonSerializer.Serialize(new { email = _email, token = Guid.NewGuid().ToString("N") }));
        else
            await WriteAsync(response, 401, "{\"message\":\"Wrong e-mail or password\"}");
    }
}
