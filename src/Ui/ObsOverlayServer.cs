/*
 * Serves HTTP/1.1 GET requests on the loopback address only, turning each request path into a
 * response through a caller-supplied handler. Start binds the first free port from the preferred
 * one onward and launches an accept loop that runs without being awaited. Each accepted connection
 * is handled concurrently: the request head is read, the decoded path is passed to the handler,
 * one response is written and the connection is closed. One cancellation token, shared by the
 * accept loop and every connection, is cancelled by Dispose to stop them all.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AionDPS.Ui;

/// <summary>
/// Minimal loopback-only HTTP host used exclusively by the native OBS Browser source.
/// </summary>
internal sealed class ObsOverlayServer : IDisposable
{
    /// <summary>
    /// Caps the bytes buffered for one request head; a head that reaches this size (16384 bytes) is
    /// answered with 400 even if it is complete.
    /// </summary>
    private const int MaxRequestBytes = 16 * 1024;

    /// <summary>
    /// Awaited once per connection with the decoded path; it alone decides status, content type and
    /// body.
    /// </summary>
    private readonly Func<string, Task<ObsHttpResponse>> _handler;
    private TcpListener? _listener;
    private Task? _acceptLoop;
    private readonly CancellationTokenSource _shutdown = new();

    public ObsOverlayServer(Func<string, Task<ObsHttpResponse>> handler)
    {
        _handler = handler;
    }

    public int Port { get; private set; }
    public bool IsRunning => _listener is not null;

    /// <summary>
    /// Calling Start again while running returns the current port. The clamp keeps the eleven
    /// candidates within 1025..65535, e.g. preferred 80 tries 1025..1035 and 65535 tries
    /// 65525..65535; if all fail, the last SocketException is wrapped in an IOException.
    /// </summary>
    public int Start(int preferredPort)
    {
        if (_listener is not null)
            return Port;

        int start = Math.Clamp(preferredPort, 1025, 65525);
        SocketException? lastError = null;
        for (int candidate = start; candidate <= start + 10; candidate++)
        {
            var listener = new TcpListener(IPAddress.Loopback, candidate);
            try
            {
                // Binding fails here with a SocketException when the port is taken, which moves
                // the loop to the next candidate.
                listener.Start(16);
                _listener = listener;
                Port = candidate;
                _acceptLoop = AcceptLoopAsync(listener, _shutdown.Token);
                return candidate;
            }
            catch (SocketException ex)
            {
                lastError = ex;
                listener.Stop();
            }
        }

        throw new IOException("Nenhuma porta local disponível para o OBS Live.", lastError);
    }

    /// <summary>
    /// Exceptions are swallowed only once shutdown has been requested; any other failure ends the
    /// loop and faults the returned task.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                TcpClient client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                // Not awaited, so one slow client cannot hold up accepting the next.
                _ = HandleClientAsync(client, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
        }
    }

    /// <summary>
    /// A null path means a malformed, oversized or non-GET request and gets a 400 without calling
    /// the handler. I/O, socket and cancellation errors just end this connection.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using (client)
        {
            client.NoDelay = true;
            await using NetworkStream stream = client.GetStream();
            try
            {
                string? path = await ReadPathAsync(stream, cancellationToken).ConfigureAwait(false);
                ObsHttpResponse response = path is null
                    ? ObsHttpResponse.Text("Requisição inválida.", "text/plain; charset=utf-8", 400)
                    : await _handler(path).ConfigureAwait(false);
                await WriteResponseAsync(stream, response, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Reads 2 KiB chunks until the blank line ending the headers appears, the peer closes, or the
    /// limit is reached. The whole buffer is searched each time, so a terminator split across two
    /// chunks is still found.
    /// </summary>
    private static async Task<string?> ReadPathAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        byte[] chunk = new byte[2048];
        using var request = new MemoryStream();
        while (request.Length < MaxRequestBytes)
        {
            int read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (read <= 0) break;
            request.Write(chunk, 0, read);
            // GetBuffer exposes the backing array, which can be longer than the data, so only the
            // first Length bytes are searched.
            if (request.GetBuffer().AsSpan(0, (int)request.Length).IndexOf("\r\n\r\n"u8) >= 0) break;
        }

        if (request.Length == 0 || request.Length >= MaxRequestBytes) return null;
        string raw = Encoding.ASCII.GetString(request.GetBuffer(), 0, (int)request.Length);
        // Only the request line is used; all headers are ignored.
        string requestLine = raw.Split(["\r\n"], StringSplitOptions.None)[0];
        string[] parts = requestLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !parts[0].Equals("GET", StringComparison.OrdinalIgnoreCase))
            return null;

        int query = parts[1].IndexOf('?');
        string target = query < 0 ? parts[1] : parts[1][..query];
        // The query is cut off before unescaping, so an encoded "%3F" stays part of the path.
        // Example: "GET /a%20b?x=1 HTTP/1.1" yields "/a b".
        return Uri.UnescapeDataString(target);
    }

    private static async Task WriteResponseAsync(NetworkStream stream, ObsHttpResponse response, CancellationToken cancellationToken)
    {
        // Codes outside this list still go out with their number but the reason phrase "Error".
        string reason = response.StatusCode switch
        {
            200 => "OK",
            400 => "Bad Request",
            404 => "Not Found",
            405 => "Method Not Allowed",
            _ => "Error"
        };
        // Content-Length is the body's byte count, and Connection: close matches the
        // one-request-per-connection handling.
        string header =
            $"HTTP/1.1 {response.StatusCode} {reason}\r\n" +
            $"Content-Type: {response.ContentType}\r\n" +
            $"Content-Length: {response.Body.Length}\r\n" +
            "Cache-Control: no-store\r\n" +
            "X-Content-Type-Options: nosniff\r\n" +
            "Connection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(response.Body, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Makes a second Dispose a no-op; cancelling before stopping the listener lets the accept
        // loop's filtered catches treat the resulting exception as shutdown.
        if (_shutdown.IsCancellationRequested) return;
        _shutdown.Cancel();
        _listener?.Stop();
        _listener = null;
        _shutdown.Dispose();
    }
}
