using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDPS.Aion2.Protocol;

/// <summary>
/// The game's framing and opcode table, read from assets/aion2/protocol.json. Opcodes the
/// decoding needs are looked up by name, so the table can grow without code changes.
/// </summary>
public sealed class Aion2Protocol
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Dictionary<int, OpcodeFamily> _families = new();
    private readonly Dictionary<string, int> _opcodes = new(StringComparer.OrdinalIgnoreCase);

    private Aion2Protocol(FrameLayout layout, IEnumerable<OpcodeEntry> entries)
    {
        Layout = layout;
        foreach (var entry in entries)
        {
            // Convert accepts the "0x" prefix the file writes, e.g. "0x0B61" is 2913.
            var opcode = Convert.ToInt32(entry.Opcode, 16);
            _families[opcode] = entry.Family;
            _opcodes[entry.Name] = opcode;
        }
    }

    public FrameLayout Layout { get; }

    public static Aion2Protocol Load() =>
        Load(Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "protocol.json"));

    internal static Aion2Protocol Load(string path)
    {
        var document = JsonSerializer.Deserialize<ProtocolDocument>(File.ReadAllText(path), Options)!;
        return new Aion2Protocol(document.Frame, document.Opcodes);
    }

    /// <summary>An opcode missing from the table belongs to <see cref="OpcodeFamily.Unknown"/>.</summary>
    public OpcodeFamily FamilyOf(int opcode) => _families.GetValueOrDefault(opcode, OpcodeFamily.Unknown);

    /// <summary>The opcode the table gives this name; a name the table lacks throws.</summary>
    public int OpcodeOf(string name) => _opcodes[name];

    /// <summary>
    /// Measures the frame at the start of the buffer: its whole length, or 0 while its bytes have
    /// not all arrived, or -1 when the bytes cannot start a frame. The frame's data (which starts
    /// with the opcode) follows the header; a varint header is the length field itself.
    /// </summary>
    internal int FrameLength(ReadOnlySpan<byte> buffer, out int headerLength)
    {
        headerLength = Layout.HeaderSize;
        var declared = 0;
        if (Layout.IsVarint)
        {
            var read = 0;
            for (var shift = 0; ; shift += 7)
            {
                if (read == Layout.LengthSize) return -1;
                if (Layout.LengthOffset + read >= buffer.Length) return 0;
                var current = buffer[Layout.LengthOffset + read++];
                declared |= (current & 0x7F) << shift;
                if ((current & 0x80) == 0) break;
            }
            headerLength = Layout.LengthOffset + read;
        }
        else
        {
            if (buffer.Length < Layout.LengthOffset + Layout.LengthSize) return 0;
            var field = buffer.Slice(Layout.LengthOffset, Layout.LengthSize);
            for (var i = 0; i < field.Length; i++)
                declared |= field[Layout.LittleEndian ? i : field.Length - 1 - i] << (8 * i);
        }

        // The declared value runs LengthBias above the frame's bytes: a declared 6 is a 3-byte frame.
        var length = declared - Layout.LengthBias + (Layout.LengthIncludesHeader ? 0 : headerLength);
        if (length - headerLength < Layout.OpcodeOffset + Layout.OpcodeSize || length > Layout.MaxFrameLength)
            return -1;
        return buffer.Length >= length ? length : 0;
    }

    /// <summary>Reads the opcode from a frame's data, e.g. data 0B 61 is opcode 0x0B61 when big-endian.</summary>
    internal int OpcodeIn(ReadOnlySpan<byte> data)
    {
        var field = data.Slice(Layout.OpcodeOffset, Layout.OpcodeSize);
        var opcode = 0;
        for (var i = 0; i < field.Length; i++)
            opcode |= field[Layout.OpcodeBigEndian ? field.Length - 1 - i : i] << (8 * i);
        return opcode;
    }

    private sealed record ProtocolDocument(FrameLayout Frame, OpcodeEntry[] Opcodes);

    private sealed record OpcodeEntry(string Opcode, string Name, OpcodeFamily Family);
}
