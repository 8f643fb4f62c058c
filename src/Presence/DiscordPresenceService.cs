/*
 * Publishes the player's current character and encounter as Discord Rich Presence over the local
 * named-pipe IPC protocol. Callers push state through Update, which stores it under a lock and
 * pulses a one-slot semaphore. A background loop started in the constructor reads that state,
 * connects and handshakes through ConnectAsync, and then sends a SET_ACTIVITY frame every five
 * seconds or sooner when signalled. Each message is an 8-byte little-endian header plus a UTF-8
 * JSON body, written by SendFrameAsync and read by ReadFrameAsync. I/O, timeout and JSON failures
 * drop the connection and the loop reconnects, while Dispose cancels the shared token.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace AionDPS.Presence;

/// <summary>Discord Rich Presence seguindo o transporte oficial de IPC local.</summary>
public sealed class DiscordPresenceService : IDisposable
{
    /// <summary>
    /// The longest gap between republishes on a live connection, and the pause after no pipe could
    /// be connected.
    /// </summary>
    internal static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);
    private const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";
    private const string InstallerUrl = "https://downloads.example/setup/Installer-win-Setup.exe";

    /// <summary>
    /// Guards _enabled and _snapshot as a pair, so the worker never combines the flag from one
    /// Update with the snapshot from another.
    /// </summary>
    private readonly object _gate = new();
    private DiscordPresenceSnapshot? _snapshot;
    private bool _enabled;
    /// <summary>
    /// Fixed when the service is created and sent as the activity start on every publish, so the
    /// elapsed time counts from construction rather than from each reconnect.
    /// </summary>
    private readonly long _startedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _worker;
    /// <summary>
    /// Initial count 0 and maximum 1, so any number of Update calls between two worker waits
    /// collapse into a single pending wake-up.
    /// </summary>
    private readonly SemaphoreSlim _refreshRequested = new(0, 1);

    public DiscordPresenceService()
    {
        // The worker starts immediately but stays blocked until Update enables presence.
        _worker = Task.Run(RunAsync);
    }

    /// <summary>Atualiza o estado local e solicita nova publicação quando ele muda.</summary>
    public void Update(bool enabled, DiscordPresenceSnapshot? snapshot)
    {
        bool refresh;
        // The comparison and the store share one lock, so two concurrent calls cannot both judge
        // against the same stale state.
        lock (_gate)
        {
            refresh = ShouldRequestRefresh(_enabled, _snapshot, enabled, snapshot);
            _enabled = enabled;
            _snapshot = snapshot;
        }

        // Unchanged state needs no wake-up, because the worker republishes on its periodic timeout
        // anyway.
        if (!refresh) return;

        try
        {
            _refreshRequested.Release();
        }
        catch (SemaphoreFullException)
        {
            // Já existe uma solicitação pendente; o próximo ciclo lerá o estado mais recente.
        }
    }

    /// <summary>
    /// Uses static object.Equals, so two null snapshots count as equal and null versus non-null
    /// counts as a change. Otherwise the snapshot type's own Equals decides. For example, if
    /// enabled stays true and the snapshot goes from null to a value, a refresh is requested.
    /// </summary>
    internal static bool ShouldRequestRefresh(
        bool currentEnabled,
        DiscordPresenceSnapshot? current,
        bool nextEnabled,
        DiscordPresenceSnapshot? next)
    {
        return currentEnabled != nextEnabled || !Equals(current, next);
    }

    private async Task RunAsync()
    {
        while (!_stop.Token.IsCancellationRequested)
        {
            try
            {
                bool enabled;
                DiscordPresenceSnapshot? snapshot;
                lock (_gate)
                {
                    enabled = _enabled;
                    snapshot = _snapshot;
                }

                // While disabled, the worker holds no pipe and blocks until Update signals a
                // change, such as the switch to enabled.
                if (!enabled)
                {
                    await _refreshRequested.WaitAsync(_stop.Token);
                    continue;
                }

                // The using statement disposes the pipe when this outer iteration ends, whether by
                // disabling, an exception or cancellation.
                using var pipe = await ConnectAsync(_stop.Token);
                if (pipe is null)
                {
                    // No client completed the handshake on any pipe. The continue skips the
                    // two-second delay below, so the next attempt comes five seconds later.
                    await Task.Delay(RefreshInterval, _stop.Token);
                    continue;
                }

                while (!_stop.Token.IsCancellationRequested)
                {
                    // Re-read on every cycle so that the newest snapshot is sent and disabling
                    // ends the connection.
                    lock (_gate)
                    {
                        enabled = _enabled;
                        snapshot = _snapshot;
                    }

                    if (!enabled) break;

                    await SendActivityAsync(pipe, snapshot, _stop.Token);
                    // Waits for a change signal or five seconds, whichever comes first. The result
                    // is discarded because both cases lead to a republish.
                    _ = await _refreshRequested.WaitAsync(RefreshInterval, _stop.Token);
                }
            }
            catch (IOException) { }
            catch (TimeoutException) { }
            catch (JsonException) { }

            // A short backoff after a connection ends or fails, before reconnecting.
            try { await Task.Delay(TimeSpan.FromSeconds(2), _stop.Token); }
            catch (OperationCanceledException) { }
        }
    }

    private static async Task<NamedPipeClientStream?> ConnectAsync(CancellationToken cancellationToken)
    {
        // The client may listen on any pipe from discord-ipc-0 to discord-ipc-9, and the first
        // pipe that connects and completes the handshake is used.
        for (var index = 0; index < 10; index++)
        {
            var pipe = new NamedPipeClientStream(
                ".",
                $"discord-ipc-{index}",
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Each pipe gets 350 ms to connect, and a timeout cancels only this attempt. The
                // worst case is about 10 × (350 + 1500) ms.
                timeout.CancelAfter(350);
                await pipe.ConnectAsync(timeout.Token);

                using var handshakeTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                handshakeTimeout.CancelAfter(1_500);
                // Opcode 0 is the handshake, carrying protocol version 1 and the application id.
                await SendFrameAsync(
                    pipe,
                    0,
                    JsonSerializer.Serialize(new { v = 1, client_id = ApplicationId }),
                    handshakeTimeout.Token);

                var response = await ReadFrameAsync(pipe, handshakeTimeout.Token);
                // Any reply opcode other than 1 counts as a failed handshake, and the next pipe
                // name is tried.
                if (response.Opcode != 1)
                    throw new IOException($"Resposta inesperada do Discord IPC: {response.Opcode}.");

                return pipe;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException)
            {
                // The failed pipe is released before moving on. Only cancellation of the caller's
                // token ends the search early, because a per-attempt timeout leaves that token
                // unset.
                pipe.Dispose();
                if (cancellationToken.IsCancellationRequested) return null;
            }
        }

        return null;
    }

    private async Task SendActivityAsync(
        NamedPipeClientStream pipe,
        DiscordPresenceSnapshot? snapshot,
        CancellationToken token)
    {
        // A null snapshot sends a null activity. details joins character, class and level with " ·
        // " and drops empty parts; level appears only above zero, so Character "Hero", ClassName
        // "", Level 45 gives "Hero · Nv. 45". state is the encounter when there is one, otherwise
        // the fixed playing label plus the server if it is non-empty.
        object? activity = snapshot is null
            ? null
            : new
            {
                details = string.Join(
                    " · ",
                    new[]
                    {
                        snapshot.Character,
                        snapshot.ClassName,
                        snapshot.Level > 0 ? $"Nv. {snapshot.Level}" : ""
                    }.Where(static s => s.Length > 0)),
                state = string.IsNullOrEmpty(snapshot.Encounter)
                    ? string.Join(
                        " · ",
                        new[] { "Jogando: Aion 2", snapshot.Server }
                            .Where(static s => s.Length > 0))
                    : snapshot.Encounter,
                timestamps = new { start = _startedAt },
                buttons = new[]
                {
                    new
                    {
                        label = "Baixar A2 Overlay",
                        url = InstallerUrl
                    }
                }
            };

        // pid ties the activity to this process, and the nonce is a fresh 32-hex-digit GUID for
        // each command.
        var body = JsonSerializer.Serialize(new
        {
            cmd = "SET_ACTIVITY",
            args = new
            {
                pid = Environment.ProcessId,
                activity
            },
            nonce = Guid.NewGuid().ToString("N")
        });

        await SendFrameAsync(pipe, 1, body, token);
        using var responseTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        responseTimeout.CancelAfter(1_500);
        // The reply must arrive within 1.5 s. Only its opcode is checked and the payload is not
        // inspected.
        var response = await ReadFrameAsync(pipe, responseTimeout.Token);
        if (response.Opcode != 1)
            throw new IOException($"Resposta inesperada do Discord IPC: {response.Opcode}.");
    }

    /// <summary>
    /// The frame layout is an int32 opcode, then an int32 body length, both little-endian, followed
    /// by the body. Opcode 1 with a 20-byte body gives the header bytes 01 00 00 00 14 00 00 00.
    /// </summary>
    private static async Task SendFrameAsync(
        Stream stream, int opcode, string json, CancellationToken token)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var header = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(header, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), body.Length);
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(body, token);
        await stream.FlushAsync(token);
    }

    private static async Task<(int Opcode, string Payload)> ReadFrameAsync(
        Stream stream, CancellationToken token)
    {
        var header = new byte[8];
        await ReadExactlyAsync(stream, header, token);
        var opcode = BinaryPrimitives.ReadInt32LittleEndian(header);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // Rejects negative lengths and anything over 1 MiB (1,048,576 bytes) before the body
        // buffer is allocated.
        if (length < 0 || length > 1024 * 1024)
            throw new IOException("Quadro inválido recebido do Discord IPC.");

        var body = new byte[length];
        await ReadExactlyAsync(stream, body, token);
        return (opcode, Encoding.UTF8.GetString(body));
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than requested, so this loops until the buffer is full.
    /// </summary>
    private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken token)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(read), token);
            // Zero bytes means the pipe closed. EndOfStreamException is an IOException, so
            // RunAsync catches it and reconnects.
            if (count == 0) throw new EndOfStreamException();
            read += count;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Cancelling wakes the worker from any wait, and it gets up to 500 ms to finish. A worker
        // that ends cancelled or faulted surfaces from Wait as an AggregateException, which is
        // swallowed here.
        try { _worker.Wait(500); }
        catch (AggregateException) { }
        _stop.Dispose();
    }
}
