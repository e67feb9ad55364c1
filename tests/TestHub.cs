using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Link.Backend;
using Nerdbank.Streams;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Link.Tests;

/// <summary>Starts the program's own <see cref="HubServer"/> over an in-memory stream pair and speaks to it as
/// the shell does: Content-Length framed JSON-RPC. Each hub gets a fresh data root (XDG_DATA_HOME).</summary>
public sealed class TestHub : IDisposable
{
    public static string RepoDir { get; } = FindRepo();
    public static string StubsDir => Path.Combine(RepoDir, "stubs");

    public string DataRoot { get; }
    public ConcurrentQueue<(string Method, JsonElement Params)> Notifications { get; } = new();
    public ConcurrentQueue<(string Method, JsonElement Params)> Asks { get; } = new();
    /// <summary>The shell's answer to a server request; true by default.</summary>
    public Func<string, JsonElement, object?> OnAsk { get; set; } = (_, _) => true;

    readonly Stream _toServer, _fromServer;
    readonly Thread? _thread;
    readonly System.Diagnostics.Process? _process;
    readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    readonly SemaphoreSlim _writeGate = new(1, 1);
    readonly SemaphoreSlim _arrived = new(0);
    long _nextId;
    readonly int _startsBefore;

    TestHub(string[] args, string? dataRoot, bool process, IDictionary<string, string?>? env)
    {
        DataRoot = dataRoot ?? Directory.CreateTempSubdirectory("hubtest").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataRoot);
        var log = Path.Combine(DataRoot, "DORVIVIA", "Liquid", "Logs", "hub.log");
        _startsBefore = File.Exists(log) ? File.ReadAllLines(log).Count(l => l.Contains("services started")) : 0;
        if (process)
        {
            // The program's real start: the built program beside the tests, its stdin/stdout the JSON-RPC pipe.
            // The apphost, so that the program's own path (which it re-runs for its firmware child) is itself.
            var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "LiquidHubBackend"))
                { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["XDG_DATA_HOME"] = DataRoot;
            foreach (var (k, v) in env ?? new Dictionary<string, string?>()) psi.Environment[k] = v;
            _process = System.Diagnostics.Process.Start(psi)!;
            _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (StdErr) StdErr.AppendLine(e.Data); };
            _process.BeginErrorReadLine();
            (_toServer, _fromServer) = (_process.StandardInput.BaseStream, _process.StandardOutput.BaseStream);
        }
        else
        {
            var (client, server) = FullDuplexStream.CreatePair();
            _toServer = _fromServer = client;
            _thread = new Thread(() =>
            {
                // Run and Dispose on one thread, as Program.Main does, so thread-owned handles are released.
                using var hub = new HubServer(args, server, server);
                hub.Run();
            }) { IsBackground = true };
            _thread.Start();
        }
        _ = Task.Run(ReadLoop);
    }

    /// <summary>What the program wrote to stderr (its log), in process mode.</summary>
    public System.Text.StringBuilder StdErr { get; } = new();

    /// <summary>Starts the built program as its own process, as the shell does.</summary>
    public static async Task<TestHub> StartProcessAsync(string[]? args = null, IDictionary<string, string?>? env = null, string? dataRoot = null)
    {
        var hub = new TestHub(args ?? Array.Empty<string>(), dataRoot, true, env);
        await hub.Started();
        return hub;
    }

    /// <summary>Starts a hub without waiting for it, so that a test's call is the shell's first.</summary>
    public static TestHub Launch() => new(Array.Empty<string>(), null, false, null);

    /// <summary>The exit code after the shell's end was closed (process mode).</summary>
    public int? ExitCode => _process is { HasExited: true } p ? p.ExitCode : null;

    /// <summary>Starts a hub; pass dataRoot to restart on an earlier hub's data.</summary>
    public static async Task<TestHub> StartAsync(string[]? args = null, string? dataRoot = null)
    {
        var hub = new TestHub(args ?? Array.Empty<string>(), dataRoot, false, null);
        await hub.Started();
        return hub;
    }

    /// <summary>The hub answers, and every service has started (the server logs that after HubState.Start).</summary>
    async Task Started()
    {
        await CallAsync("app.info");
        var log = Path.Combine(DataRoot, "DORVIVIA", "Liquid", "Logs", "hub.log");
        for (var i = 0; i < 300; i++, await Task.Delay(50))
            try { if (File.ReadAllLines(log).Count(l => l.Contains("services started")) > _startsBefore) return; }
            catch (IOException) { }
    }

    public Task<JsonElement> CallAsync(string method, params object?[] args) => Send(method, args);
    public async Task<T> CallAsync<T>(string method, params object?[] args) => Read<T>(await Send(method, args));
    public async Task<T> CallNamedAsync<T>(string method, object named) => Read<T>(await Send(method, named));

    static T Read<T>(JsonElement e) => e.Deserialize<T>(HubServer.JsonOptions)!;

    /// <summary>Waits for the next notification of that name (earlier ones already received count).</summary>
    public async Task<JsonElement> WaitNotificationAsync(string method, int timeoutMs = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            foreach (var n in Notifications) if (n.Method == method) { Take(method); return n.Params; }
            var left = until - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) throw new TimeoutException("no " + method);
            await _arrived.WaitAsync(left < TimeSpan.FromMilliseconds(200) ? left : TimeSpan.FromMilliseconds(200));
        }
    }

    void Take(string method)
    {
        var keep = Notifications.ToArray();
        Notifications.Clear();
        var removed = false;
        foreach (var n in keep)
            if (!removed && n.Method == method) removed = true; else Notifications.Enqueue(n);
    }

    async Task<JsonElement> Send(string method, object? args)
    {
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        await Write(new { jsonrpc = "2.0", id, method, @params = args });
        return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    async Task Write(object message)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, HubServer.JsonOptions);
        await _writeGate.WaitAsync();
        try
        {
            await _toServer.WriteAsync(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
            await _toServer.WriteAsync(body);
            await _toServer.FlushAsync();
        }
        finally { _writeGate.Release(); }
    }

    async Task ReadLoop()
    {
        try
        {
            while (true)
            {
                int length = -1;
                string line;
                while ((line = await ReadLine()) != "")
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line[15..].Trim());
                var body = new byte[length];
                await _fromServer.ReadExactlyAsync(body);
                var msg = JsonDocument.Parse(body).RootElement.Clone();
                var hasId = msg.TryGetProperty("id", out var id) && id.ValueKind != JsonValueKind.Null;
                if (msg.TryGetProperty("method", out var m))
                {
                    var p = msg.TryGetProperty("params", out var pp) ? pp : default;
                    if (!hasId) { Notifications.Enqueue((m.GetString()!, p)); _arrived.Release(); continue; }
                    Asks.Enqueue((m.GetString()!, p));
                    var answer = OnAsk(m.GetString()!, p);
                    await Write(new { jsonrpc = "2.0", id = JsonNode.Parse(id.GetRawText()), result = answer });
                }
                else if (hasId && _pending.TryRemove(id.GetInt64(), out var tcs))
                {
                    if (msg.TryGetProperty("error", out var err))
                        tcs.SetException(new RpcError(err.GetProperty("message").GetString() ?? "", err));
                    else tcs.SetResult(msg.GetProperty("result"));
                }
            }
        }
        catch (Exception ex)
        {
            foreach (var p in _pending.Values) p.TrySetException(ex);
        }
    }

    async Task<string> ReadLine()
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        while (true)
        {
            if (await _fromServer.ReadAsync(one) == 0) throw new EndOfStreamException();
            if (one[0] == '\n') return sb.ToString().TrimEnd('\r');
            sb.Append((char)one[0]);
        }
    }

    /// <summary>Closes the shell's end, as the shell does on exit, and waits for the server to end.</summary>
    public void Dispose()
    {
        _toServer.Dispose();
        _thread?.Join(TimeSpan.FromSeconds(20));
        if (_process is { } p && !p.WaitForExit(20000)) p.Kill(true);
    }

    static string FindRepo() => Path.GetFullPath(typeof(TestHub).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
        .Cast<System.Reflection.AssemblyMetadataAttribute>().First(a => a.Key == "RepoDir").Value!);
}

public sealed class RpcError(string message, JsonElement error) : Exception(message)
{
    public JsonElement Error { get; } = error;
}
