/*
 * Runs a language server as a child process and talks JSON-RPC with it. Each outgoing message is a
 * Content-Length header plus a UTF-8 JSON body, written under a lock, and a background loop reads
 * framed messages from stdout and passes each one to Handle. Every request gets a rising id and a
 * TaskCompletionSource kept in _pending; Handle completes it with the result, or with null on an
 * error reply, and the requester gives up when its timeout runs out. Most methods return early
 * while IsRunning is false, so StartAsync has to get through the initialize handshake first. Open
 * files carry a version that starts at 1 on didOpen and rises with each didChange, and published
 * diagnostics are matched to open files on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OmniSharp.Extensions.LanguageServer.Protocol;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using OmniSharp.Extensions.LanguageServer.Protocol.Serialization;
using MelroFen.Data;
using MelroFen.Models.ProjectFiles;
using Container = OmniSharp.Extensions.LanguageServer.Protocol.Models.Container<OmniSharp.Extensions.LanguageServer.Protocol.Models.Diagnostic?>;

namespace MelroFen.LanguageService;

/// <summary>
/// A language server client: starts the server program, talks JSON-RPC 2.0 with Content-Length
/// framing over its stdin/stdout and keeps the files open in it in sync. The messages use the
/// OmniSharp LSP protocol models.
/// </summary>
public class GenericLanguageService
{
    /// <summary>
    /// One shared serializer set up for the LSP model types; it turns result tokens into Hover,
    /// FoldingRange, CompletionItem, TextEdit and PublishDiagnosticsParams objects.
    /// </summary>
    private static readonly JsonSerializer Serializer = new LspSerializer().JsonSerializer;
    /// <summary>
    /// Requests waiting for a reply, keyed by JSON-RPC id. The reader thread completes entries, and
    /// RequestAsync removes its own entry after the reply or the timeout, so a reply that comes
    /// late finds nothing and is dropped.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JToken?>> _pending = new();
    /// <summary>
    /// Files announced with didOpen, each mapped to the last version number sent; ChangeAsync and
    /// SaveAsync do nothing for files that are not in here.
    /// </summary>
    private readonly Dictionary<ProjectFile, int> _openFiles = new();
    /// <summary>
    /// Lets only one writer at a time use stdin, so the header and body of two concurrent messages
    /// never interleave.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// The current server process; OnExited compares against it, so the exit of a replaced earlier
    /// process leaves the new one's state alone.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// Last request id handed out; it is incremented atomically, so the first request after
    /// construction gets id 1.
    /// </summary>
    private long _nextId;

    /// <summary>
    /// Executable and Activated are delegates, so they are read again at every start and pick up
    /// changed options. When rootPath is set, it becomes the working directory and the rootUri sent
    /// with initialize.
    /// </summary>
    public GenericLanguageService(string name, string languageId, Func<string?> executable, Func<bool> activated, string arguments = "", string? rootPath = null)
    {
        Name = name;
        LanguageId = languageId;
        Executable = executable;
        Activated = activated;
        Arguments = arguments;
        RootPath = rootPath;
    }

    public string Name { get; }
    public string LanguageId { get; }
    public Func<string?> Executable { get; }
    public Func<bool> Activated { get; }
    public string Arguments { get; }
    public string? RootPath { get; }
    /// <summary>
    /// Set as soon as the process starts, before initialize completes, so that the handshake
    /// request itself can be sent; cleared by Stop, StopAsync and process exit.
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Raised on the UI thread when the server publishes diagnostics for a file it has open.
    /// </summary>
    public event EventHandler<ProjectFile>? DiagnosticsUpdated;

    /// <summary>
    /// Raised when the server (re)started, so open editors can announce their files again.
    /// </summary>
    public event EventHandler? Started;

    /// <summary>
    /// Starts the server and runs the initialize handshake. Nothing happens when the server is not
    /// activated or its program cannot be found.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        // A server that is already running counts as success, so callers can call this before
        // every use.
        if (IsRunning) return true;
        var exe = Executable();
        // Both the activation flag and the program path are read fresh from the delegates on each
        // call.
        if (!Activated() || !Tools.Exists(exe)) return false;
        try
        {
            // All three standard streams are redirected: stdin and stdout carry the protocol, and
            // stderr is only logged. A missing or nonexistent RootPath falls back to the current
            // directory.
            var info = new ProcessStartInfo(exe, Arguments)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = RootPath != null && Directory.Exists(RootPath) ? RootPath : Environment.CurrentDirectory
            };
            var process = Process.Start(info);
            if (process == null) return false;
            _process = process;
            // Exited is only raised when EnableRaisingEvents is set. The handler captures this
            // process instance, so that after a restart OnExited can ignore the old process.
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => OnExited(process);
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) Tools.WriteLine(Name + ": " + e.Data, ConsoleColor.DarkGray); };
            // Stderr is drained asynchronously line by line; a redirected stream that nobody reads
            // can fill its pipe and block the child.
            process.BeginErrorReadLine();
            // Must be true before the initialize request below, because RequestAsync and
            // WriteAsync return at once while it is false.
            IsRunning = true;
            // The reader runs on the thread pool for the life of the process. It has to be started
            // before the first request, or the initialize reply would never be read.
            _ = Task.Run(() => ReadLoopAsync(process));

            // Client capabilities: hover in plain text or markdown, diagnostics, line-only folding
            // and completion. rootUri is JSON null when no root is set.
            var init = new JObject
            {
                ["processId"] = Environment.ProcessId,
                ["rootUri"] = RootPath != null ? DocumentUri.FromFileSystemPath(RootPath).ToString() : null,
                ["capabilities"] = new JObject
                {
                    ["textDocument"] = new JObject
                    {
                        ["hover"] = new JObject { ["contentFormat"] = new JArray("plaintext", "markdown") },
                        ["publishDiagnostics"] = new JObject(),
                        ["foldingRange"] = new JObject { ["lineFoldingOnly"] = true },
                        ["completion"] = new JObject()
                    }
                }
            };
            // Initialize gets twenty seconds instead of the five-second default. A null result,
            // whether from a timeout, an error reply or process exit, tears the process down.
            var result = await RequestAsync("initialize", init, 20000);
            if (result == null)
            {
                Stop();
                return false;
            }
            // The initialized notification follows the initialize reply and comes before any
            // document traffic; Started then lets editors reopen their files.
            await NotifyAsync("initialized", new JObject());
            Tools.WriteLine(Name + " language server started", ConsoleColor.Gray);
            Started?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception e)
        {
            // Any exception during startup is logged and the process is killed, so a half-started
            // server does not stay marked as running.
            Tools.WriteLine(Name + " language server failed to start: " + e.Message, ConsoleColor.Red);
            Stop();
            return false;
        }
    }

    /// <summary>
    /// Stops and starts the server; the open editors announce their files again on Started.
    /// </summary>
    public async Task RestartAsync()
    {
        // The table is cleared so that each editor's OpenAsync, run again on Started, sends
        // didOpen with version 1 to the new process.
        await StopAsync();
        _openFiles.Clear();
        await StartAsync();
    }

    /// <summary>
    /// Asks the server to shut down and exit; kills it when it does not answer in time.
    /// </summary>
    public async Task StopAsync()
    {
        if (!IsRunning) return;
        // The shutdown request gets two seconds. Its result is ignored, so exit is sent even when
        // the server did not answer.
        await RequestAsync("shutdown", null, 2000);
        await NotifyAsync("exit", null);
        // If the process is still alive two seconds after exit, Stop kills it together with its
        // child processes.
        if (_process != null && !_process.WaitForExit(2000)) Stop();
        IsRunning = false;
    }

    /// <summary>
    /// Hard stop: marks the service stopped and kills the process tree if it has not exited.
    /// Pending requests are released by OnExited once the exit is reported, or otherwise run into
    /// their timeouts.
    /// </summary>
    private void Stop()
    {
        IsRunning = false;
        try
        {
            if (_process is { HasExited: false }) _process.Kill(true);
        }
        catch (Exception)
        {
            // already gone
        }
    }

    /// <summary>
    /// Runs when the process ends and completes every waiting request with null, so callers do not
    /// sit out their full timeout.
    /// </summary>
    private void OnExited(Process process)
    {
        if (process != _process) return;
        IsRunning = false;
        foreach (var pending in _pending.Values) pending.TrySetResult(null);
        _pending.Clear();
    }

    public bool IsOpen(ProjectFile file) => _openFiles.ContainsKey(file);

    /// <summary>
    /// Starts the server on demand. If that fails the file is not recorded, so later change and
    /// save calls for it stay silent.
    /// </summary>
    public async Task OpenAsync(ProjectFile file, string text)
    {
        if (!IsRunning && !await StartAsync()) return;
        // didOpen always goes with version 1; opening a file again resets its version.
        _openFiles[file] = 1;
        await NotifyAsync("textDocument/didOpen", new JObject
        {
            ["textDocument"] = new JObject
            {
                ["uri"] = Uri(file), ["languageId"] = LanguageId, ["version"] = 1, ["text"] = text
            }
        });
    }

    /// <summary>
    /// Sends the whole new text of a changed file.
    /// </summary>
    public async Task ChangeAsync(ProjectFile file, string text)
    {
        if (!IsRunning || !_openFiles.ContainsKey(file)) return;
        // Each change sends the full text with the next version. For example, after didOpen (1),
        // two edits send versions 2 and then 3.
        var version = ++_openFiles[file];
        await NotifyAsync("textDocument/didChange", new JObject
        {
            ["textDocument"] = new JObject { ["uri"] = Uri(file), ["version"] = version },
            ["contentChanges"] = new JArray(new JObject { ["text"] = text })
        });
    }

    public Task SaveAsync(ProjectFile file)
    {
        if (!IsRunning || !_openFiles.ContainsKey(file)) return Task.CompletedTask;
        return NotifyAsync("textDocument/didSave", new JObject { ["textDocument"] = new JObject { ["uri"] = Uri(file) } });
    }

    public Task CloseAsync(ProjectFile file)
    {
        // The file is removed from the table even while the server is down, so a later start does
        // not treat it as already open.
        if (!_openFiles.Remove(file) || !IsRunning) return Task.CompletedTask;
        return NotifyAsync("textDocument/didClose", new JObject { ["textDocument"] = new JObject { ["uri"] = Uri(file) } });
    }

    /// <summary>
    /// The hover text at a 0-based line and character, or null.
    /// </summary>
    public async Task<string?> HoverAsync(ProjectFile file, int line, int character)
    {
        // Line and character are 0-based, as LSP expects. A stopped server, a timeout or a JSON
        // null result all give null; a fenced markdown block such as "```vhdl", a signal line and
        // "```" comes back as just the signal line.
        var result = await RequestAsync("textDocument/hover", Position(file, line, character));
        if (result == null || result.Type == JTokenType.Null) return null;
        var hover = result.ToObject<Hover>(Serializer);
        if (hover?.Contents == null) return null;
        // Markdown code fences are dropped: the tooltip shows plain text.
        if (hover.Contents.HasMarkupContent)
            return System.Text.RegularExpressions.Regex.Replace(hover.Contents.MarkupContent!.Value, @"^```.*\n?", "", System.Text.RegularExpressions.RegexOptions.Multiline).Trim();
        // Otherwise the contents are marked strings, joined one per line.
        return string.Join("\n", hover.Contents.MarkedStrings!.Select(x => x.Value));
    }

    public async Task<List<FoldingRange>> FoldingRangesAsync(ProjectFile file)
    {
        var result = await RequestAsync("textDocument/foldingRange", new JObject { ["textDocument"] = new JObject { ["uri"] = Uri(file) } });
        // Anything other than an array, such as null after a timeout, gives an empty list.
        return result is JArray array ? array.ToObject<List<FoldingRange>>(Serializer)! : new List<FoldingRange>();
    }

    public async Task<List<CompletionItem>> CompletionAsync(ProjectFile file, int line, int character)
    {
        // The server may answer with a plain array of items or with a CompletionList whose items
        // field holds them. Both shapes are accepted, and anything else gives an empty list.
        var result = await RequestAsync("textDocument/completion", Position(file, line, character));
        if (result is JArray array) return array.ToObject<List<CompletionItem>>(Serializer)!;
        if (result?["items"] is JArray items) return items.ToObject<List<CompletionItem>>(Serializer)!;
        return new List<CompletionItem>();
    }

    public async Task<List<TextEdit>> FormattingAsync(ProjectFile file, int tabSize)
    {
        // Spaces are always requested for indentation, with tabSize taken from the caller.
        var result = await RequestAsync("textDocument/formatting", new JObject
        {
            ["textDocument"] = new JObject { ["uri"] = Uri(file) },
            ["options"] = new JObject { ["tabSize"] = tabSize, ["insertSpaces"] = true }
        });
        return result is JArray array ? array.ToObject<List<TextEdit>>(Serializer)! : new List<TextEdit>();
    }

    /// <summary>
    /// Builds the text-document-plus-position parameters shared by the hover and completion
    /// requests.
    /// </summary>
    private static JObject Position(ProjectFile file, int line, int character) => new()
    {
        ["textDocument"] = new JObject { ["uri"] = Uri(file) },
        ["position"] = new JObject { ["line"] = line, ["character"] = character }
    };

    /// <summary>
    /// Files are identified by a file URI built from the full path; incoming diagnostics are
    /// matched back to files the same way.
    /// </summary>
    private static string Uri(ProjectFile file) => DocumentUri.FromFileSystemPath(file.FullPath).ToString();

    /// <summary>
    /// Sends a request and waits for its result; null on error, timeout or a stopped server.
    /// </summary>
    public async Task<JToken?> RequestAsync(string method, JToken? parameters, int timeout = 5000)
    {
        // Returns null at once while stopped, without using up an id.
        if (!IsRunning) return null;
        var id = Interlocked.Increment(ref _nextId);
        // RunContinuationsAsynchronously keeps the awaiting code off the reader thread, so a slow
        // continuation cannot hold up reading of later messages.
        var tcs = new TaskCompletionSource<JToken?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write, so a reply that arrives very quickly already finds its
        // entry.
        _pending[id] = tcs;
        var message = new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
        if (parameters != null) message["params"] = parameters;
        await WriteAsync(message);
        // Waits for the reply or the timeout, whichever comes first; the delay is not cancelled
        // and simply runs out.
        var done = await Task.WhenAny(tcs.Task, Task.Delay(timeout));
        _pending.TryRemove(id, out _);
        // The entry is removed in either case, so Handle drops a reply that arrives after the
        // timeout.
        return done == tcs.Task ? tcs.Task.Result : null;
    }

    /// <summary>
    /// Notifications carry no id and get no reply; WriteAsync sends nothing while the server is
    /// stopped.
    /// </summary>
    public Task NotifyAsync(string method, JToken? parameters)
    {
        var message = new JObject { ["jsonrpc"] = "2.0", ["method"] = method };
        if (parameters != null) message["params"] = parameters;
        return WriteAsync(message);
    }

    private async Task WriteAsync(JObject message)
    {
        // The process is read once into a local, so a restart cannot swap it between the check and
        // the write.
        var process = _process;
        if (process == null || !IsRunning) return;
        var body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
        // The header counts body bytes, not characters. For example, the body {"a":"é"} has 9
        // characters but 10 bytes, so it is sent as "Content-Length: 10" followed by a blank line.
        var header = Encoding.ASCII.GetBytes("Content-Length: " + body.Length + "\r\n\r\n");
        await _writeLock.WaitAsync();
        try
        {
            var stream = process.StandardInput.BaseStream;
            await stream.WriteAsync(header);
            await stream.WriteAsync(body);
            await stream.FlushAsync();
        }
        catch (Exception e)
        {
            // Write errors are logged and swallowed, so callers see no exception; a request whose
            // write failed ends by timeout or by process exit.
            Tools.WriteLine(Name + ": " + e.Message, ConsoleColor.DarkGray);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Reads framed messages until end of stream or an error: header lines up to a blank line, then
    /// exactly Content-Length body bytes. Each body is parsed and handled before the next one is
    /// read.
    /// </summary>
    private async Task ReadLoopAsync(Process process)
    {
        var stream = process.StandardOutput.BaseStream;
        try
        {
            while (true)
            {
                var length = -1;
                string? line;
                // Headers end at an empty line. Other headers are skipped, and if Content-Length
                // appears more than once, the last one counts.
                while (!string.IsNullOrEmpty(line = await ReadHeaderLineAsync(stream)))
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(line["Content-Length:".Length..].Trim());
                // A null line means stdout closed, which ends the loop.
                if (line == null) return;
                // A header block without Content-Length has no known body, so the loop goes
                // straight on to the next header block.
                if (length < 0) continue;
                var buffer = new byte[length];
                var read = 0;
                // ReadAsync may return fewer bytes than asked for, so reading repeats until the
                // body is complete; zero bytes means the stream ended in the middle of a message.
                while (read < length)
                {
                    var n = await stream.ReadAsync(buffer.AsMemory(read, length - read));
                    if (n == 0) return;
                    read += n;
                }
                Handle(JObject.Parse(Encoding.UTF8.GetString(buffer)));
            }
        }
        catch (Exception e)
        {
            // Any exception, including an unparsable length or invalid JSON, is logged and ends
            // reading for this process.
            Tools.WriteLine(Name + ": " + e.Message, ConsoleColor.DarkGray);
        }
    }

    /// <summary>
    /// Reads one byte at a time, so no body bytes are consumed past the line end. Each byte becomes
    /// one char, which fits the ASCII header. The CR of a CRLF pair is trimmed, and null is
    /// returned at end of stream.
    /// </summary>
    private static async Task<string?> ReadHeaderLineAsync(Stream stream)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one) == 0) return null;
            if (one[0] == '\n') return sb.ToString().TrimEnd('\r');
            sb.Append((char)one[0]);
        }
    }

    /// <summary>
    /// Tells messages apart by shape: no method means a response, a method with an id is a request
    /// from the server, and a method without an id is a notification.
    /// </summary>
    private void Handle(JObject message)
    {
        var method = message["method"]?.ToString();
        if (method == null)
        {
            // An error response completes the request with null, the same value as a timeout or a
            // server exit.
            if (message["id"] is { } id && _pending.TryGetValue(id.Value<long>(), out var tcs))
                tcs.TrySetResult(message["error"] != null ? null : message["result"]);
            return;
        }
        // The reply reuses the id as the server sent it, whether it is a number or a string.
        if (message["id"] != null)
        {
            // A request from the server (configuration, progress, ...): answer it with nothing.
            _ = WriteAsync(new JObject { ["jsonrpc"] = "2.0", ["id"] = message["id"], ["result"] = null });
            return;
        }
        if (method == "textDocument/publishDiagnostics")
        {
            var p = message["params"]!.ToObject<PublishDiagnosticsParams>(Serializer)!;
            // The file lookup and the update of its Diagnostics run on the UI thread. Files are
            // matched by comparing URIs built from their full paths, and diagnostics for a file
            // not in the table are dropped.
            Dispatcher.UIThread.Post(() =>
            {
                var file = _openFiles.Keys.FirstOrDefault(x => DocumentUri.FromFileSystemPath(x.FullPath) == p.Uri);
                if (file == null) return;
                // Replaces the whole list, so an empty diagnostics array clears the file's
                // markers.
                file.Diagnostics = new Container(p.Diagnostics.Select(x => (Diagnostic?)x));
                DiagnosticsUpdated?.Invoke(this, file);
            });
        }
    }
}
