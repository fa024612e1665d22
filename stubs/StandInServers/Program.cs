// Starts one stand-in server until Ctrl+C (or SIGTERM):
//   files <port> <folder>              changelog (changelog.md) or package server (packages.json;
//                                      a NAME.zip is packed from the folder NAME when there is no file)
//   licence <port>                     licence server that refuses every key
//   account <port> <email> <password>  sign-in that accepts this one account
using StandInServers;

if (args.Length < 2 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: files <port> <folder> | licence <port> | account <port> <email> <password>");
    return 1;
}

using StandInServer server = args[0] switch
{
    "files" => new FileServer(port, args[2]),
    "licence" => new LicenseServer(port),
    "account" => new AccountServer(port, args[2], args[3]),
    _ => throw new ArgumentException("unknown server " + args[0])
};
server.Start();
Console.WriteLine(args[0] + " stand-in on " + server.Url);
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
return 0;
