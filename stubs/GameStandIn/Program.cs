// STAND-IN, not the game: a small console program that plays the game server on 127.0.0.1 so the
// capture (Aion2PacketCombatSource) can be run without the game. It opens a TCP connection to
// itself on the loopback address, sends the keepalives the capture's flow detector locks onto,
// then one frame of the game's protocol for each line of the input file.
//
// Input, one message a line ("#" starts a comment):
//   <message> <field> <field> ...   message: a name from assets/aion2/protocol.json or a hex opcode
//   lz4 <message> <field> ...       the same message inside a compressed frame
//   wait <milliseconds>             a pause
// Fields: u8:N u16:N u32:N i32:N u64:N varint:N (integers little-endian), str:text (varint length
// and UTF-8), hex:0A0B0C (raw bytes).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace GameStandIn;

public static class Program
{
    /// <summary>The flow detector locks a flow after 12 frames that carry its signature.</summary>
    private const int LockKeepalives = 12;

    private static readonly Dictionary<string, int> Opcodes = LoadOpcodes();

    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("uso: GameStandIn <arquivo-de-mensagens> [porta]");
            return 2;
        }
        var port = await SendAsync(File.ReadAllLines(args[0]), args.Length > 1 ? int.Parse(args[1]) : 0);
        Console.WriteLine($"Enviado por 127.0.0.1:{port}.");
        return 0;
    }

    /// <summary>Sends the messages from a server socket on 127.0.0.1 and returns its port.</summary>
    public static async Task<int> SendAsync(IEnumerable<string> lines, int port = 0)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try
        {
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port);
            using var server = await listener.AcceptTcpClientAsync();
            server.NoDelay = true;
            var drained = client.GetStream().CopyToAsync(Stream.Null);
            var stream = server.GetStream();
            for (var i = 0; i < LockKeepalives; i++)
            {
                await stream.WriteAsync(Frame(Opcodes["Keepalive"], []));
                await Task.Delay(20);
            }
            foreach (var line in lines.Select(line => line.Split('#')[0].Trim()).Where(line => line.Length > 0))
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words[0] == "wait")
                    await Task.Delay(int.Parse(words[1]));
                else
                    await stream.WriteAsync(words[0] == "lz4" ? Compressed(Message(words[1..])) : Message(words));
            }
            server.Client.Shutdown(SocketShutdown.Send);
            client.Client.Shutdown(SocketShutdown.Send);
            await drained;
            return port;
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>A frame: varint length (3 above the frame's bytes), then the opcode big-endian and the body.</summary>
    public static byte[] Frame(int opcode, byte[] body)
    {
        var size = 1;
        while (2 + body.Length + size + 3 >= 1 << (7 * size)) size++;
        return [.. Varint(2 + body.Length + size + 3), (byte)(opcode >> 8), (byte)opcode, .. body];
    }

    /// <summary>A compressed frame holding the given frames: content size, then an LZ4 block of literals.</summary>
    public static byte[] Compressed(byte[] frames)
    {
        var block = new List<byte> { (byte)(Math.Min(frames.Length, 15) << 4) };
        for (var rest = frames.Length - 15; rest >= 0; rest -= 255)
            block.Add((byte)Math.Min(rest, 255));
        var size = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(size, frames.Length);
        return Frame(Opcodes["Compressed"], [.. size, .. block, .. frames]);
    }

    private static byte[] Message(string[] words)
    {
        var opcode = words[0].StartsWith("0x") ? Convert.ToInt32(words[0], 16) : Opcodes[words[0]];
        return Frame(opcode, [.. words[1..].SelectMany(Field)]);
    }

    private static byte[] Field(string field)
    {
        var (kind, value) = (field[..field.IndexOf(':')], field[(field.IndexOf(':') + 1)..]);
        var bytes = new byte[8];
        switch (kind)
        {
            case "u8": return [byte.Parse(value)];
            case "u16": BinaryPrimitives.WriteUInt16LittleEndian(bytes, ushort.Parse(value)); return bytes[..2];
            case "u32": BinaryPrimitives.WriteUInt32LittleEndian(bytes, uint.Parse(value)); return bytes[..4];
            case "i32": BinaryPrimitives.WriteInt32LittleEndian(bytes, int.Parse(value)); return bytes[..4];
            case "u64": BinaryPrimitives.WriteUInt64LittleEndian(bytes, ulong.Parse(value)); return bytes;
            case "varint": return Varint(long.Parse(value));
            case "str": return [.. Varint(Encoding.UTF8.GetByteCount(value)), .. Encoding.UTF8.GetBytes(value)];
            case "hex": return Convert.FromHexString(value);
            default: throw new FormatException($"Campo desconhecido: {field}");
        }
    }

    private static byte[] Varint(long value)
    {
        var bytes = new List<byte>();
        for (; value >= 0x80; value >>= 7)
            bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
        return [.. bytes];
    }

    private static Dictionary<string, int> LoadOpcodes()
    {
        using var document = JsonDocument.Parse(File.ReadAllText(
            Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "protocol.json")));
        return document.RootElement.GetProperty("opcodes").EnumerateArray().ToDictionary(
            entry => entry.GetProperty("name").GetString()!,
            entry => Convert.ToInt32(entry.GetProperty("opcode").GetString(), 16));
    }
}
