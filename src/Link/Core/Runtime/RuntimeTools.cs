using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace Link.Core.Runtime;

/// <summary>The XR runtime's tool pipe <c>dorvivia-runtime-tools</c>: one JSON request line, one JSON answer
/// line, then the pipe closes (commands: status, clients, to2d, framedump, stop). No pipe means the runtime is
/// not running.</summary>
public static class RuntimeTools
{
    const string PipeName = "dorvivia-runtime-tools";

    /// <summary>Sends one request; the answer, or null when the runtime doesn't answer within the timeout.</summary>
    public static JsonObject? Ask(JsonObject request, int timeoutMs = 2000)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            // A running runtime accepts at once; waiting the whole timeout for a pipe that isn't there would
            // stall every health poll while the runtime is down.
            pipe.Connect(Math.Min(timeoutMs, 300));
            using var cts = new CancellationTokenSource(timeoutMs);
            var bytes = Encoding.UTF8.GetBytes(request.ToJsonString() + "\n");
            pipe.WriteAsync(bytes, cts.Token).AsTask().GetAwaiter().GetResult();
            pipe.Flush();
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            var line = reader.ReadLineAsync(cts.Token).AsTask().GetAwaiter().GetResult();
            return line is null ? null : JsonNode.Parse(line) as JsonObject;
        }
        catch (Exception e) when (e is IOException or TimeoutException or OperationCanceledException
                                    or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Whether the runtime answers its status request.</summary>
    public static bool Running(int timeoutMs = 1000) => Ask(new JsonObject { ["cmd"] = "status" }, timeoutMs)?["running"]?.GetValue<bool>() == true;
}
