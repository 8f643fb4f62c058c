// STAND-IN, not Discord: the Discord desktop client's local IPC, which can't run here. It serves
// the pipe discord-ipc-0 (on Linux .NET maps the name to the same Unix socket that a
// NamedPipeClientStream of that name connects to), one client at a time, and for each client:
//   reads frames of int32 opcode, int32 length (little-endian), then that many bytes of JSON
//   answers the handshake (opcode 0) with a READY dispatch (opcode 1)
//   prints each SET_ACTIVITY's details, state and start time, or that the activity was cleared,
//   and answers it (opcode 1) with the same nonce
//   notes when the client disconnects, then waits for the next one
// Any client id is accepted.
//
// Usage: DiscordStandIn (Ctrl+C stops it).
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DiscordStandIn;

public static class Program
{
    public const string PipeName = "discord-ipc-0";

    public static async Task<int> Main()
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };
        Console.WriteLine($"Discord (stand-in) em {PipeName}; Ctrl+C encerra.");
        try
        {
            await ServeAsync(Console.WriteLine, stop.Token);
        }
        catch (OperationCanceledException)
        {
        }
        return 0;
    }

    /// <summary>Serves the pipe until <paramref name="token"/> is cancelled, reporting each event as a line.</summary>
    public static async Task ServeAsync(Action<string> report, CancellationToken token)
    {
        while (true)
        {
            await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(token);
            report("cliente conectado");
            try
            {
                while (await ReadFrameAsync(pipe, token) is (var opcode, var json))
                {
                    var message = JsonNode.Parse(json);
                    if (opcode == 0)
                    {
                        report($"handshake: client_id {message?["client_id"]}");
                        await WriteFrameAsync(pipe, 1, new JsonObject
                        {
                            ["cmd"] = "DISPATCH",
                            ["evt"] = "READY",
                            ["data"] = new JsonObject { ["v"] = 1 },
                        }, token);
                    }
                    else if (opcode == 1 && (string?)message?["cmd"] == "SET_ACTIVITY")
                    {
                        var activity = message["args"]?["activity"];
                        report(activity is null
                            ? "atividade removida"
                            : $"atividade: {activity["details"]} | {activity["state"]} | início "
                              + DateTimeOffset.FromUnixTimeSeconds((long?)activity["timestamps"]?["start"] ?? 0).ToLocalTime().ToString("G"));
                        await WriteFrameAsync(pipe, 1, new JsonObject
                        {
                            ["cmd"] = "SET_ACTIVITY",
                            ["data"] = activity?.DeepClone(),
                            ["evt"] = null,
                            ["nonce"] = message["nonce"]?.DeepClone(),
                        }, token);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or JsonException)
            {
                report($"conexão perdida: {exception.Message}");
            }
            report("cliente desconectado");
        }
    }

    /// <summary>The next frame, or null when the client closed the pipe.</summary>
    private static async Task<(int Opcode, string Json)?> ReadFrameAsync(Stream pipe, CancellationToken token)
    {
        var header = new byte[8];
        if (await pipe.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, token) < header.Length)
            return null;
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(body, token);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), Encoding.UTF8.GetString(body));
    }

    private static async Task WriteFrameAsync(Stream pipe, int opcode, JsonNode message, CancellationToken token)
    {
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await pipe.WriteAsync(frame, token);
        await pipe.FlushAsync(token);
    }
}
