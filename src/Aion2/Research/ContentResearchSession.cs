/*
 * Records observed protocol frames and user markers as JSON Lines files in one session directory,
 * and writes a manifest and a capture guide once at construction. RecordFrame and Mark can be
 * called from different threads. Each one serializes a single line and increments its counter
 * under a shared lock. Dispose closes both writers under the same lock.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using AionDPS.Aion2.Protocol;

namespace AionDPS.Aion2.Research;

/// <summary>
/// Laboratório local para descobrir contadores ainda desconhecidos sem contaminar o análise de DPS.
///
/// O fluxo é intencionalmente simples para outra pessoa ser capaz de executá-lo:
///   start checklist-open → ação no jogo → end checklist-open → stop
///
/// Capturas brutas podem conter nomes, chat e outros dados retornados pelo servidor do jogo.
/// Revise antes de compartilhar qualquer arquivo que não seja o analysis.csv.
/// </summary>
public sealed class ContentResearchSession : IDisposable
{
    private readonly StreamWriter _frames;
    private readonly StreamWriter _markers;
    /// <summary>
    /// Guards both writers and both counters, so each written line and its count change together,
    /// and no write can overlap with Dispose.
    /// </summary>
    private readonly object _gate = new();

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private const string CaptureGuide = """
        LABORATORIO LOCAL DE CONTADORES DO A2 OVERLAY

        Objetivo: descobrir quais opcodes e campos alimentam cada numero do checklist do jogo.
        Nada deste diretorio e enviado automaticamente.

        COMANDOS
          start <nome>  inicia uma janela de captura para uma unica acao
          end <nome>    termina essa janela
          mark <texto>  registra uma observacao pontual
          stop          encerra, analisa e salva o resultado

        REGRAS PARA UMA CAPTURA UTIL
        1. Faca somente uma alteracao entre start e end.
        2. Espere 2 segundos antes do start e 2 segundos antes do end.
        3. Repita a mesma acao pelo menos tres vezes usando o mesmo nome.
        4. Nao abra inventario, mapa, chat ou outra tela durante a janela.

        ROTEIRO INICIAL
          start login
          Entre com o personagem e aguarde o mundo carregar.
          end login

          start checklist-open
          Abra a tela do jogo que mostra as atividades diarias/semanais.
          end checklist-open

        Depois capture separadamente, quando for possivel causar exatamente uma mudanca:
          odyle, kinah, abyss-points, supply-emergency, unknown-fissure,
          ascension-trial, abyss-time, supply-weekly, arena-1v1 e arena-5v5.

        Exemplo:
          start abyss-points
          Ganhe uma quantidade conhecida de AP e aguarde a interface atualizar.
          end abyss-points

        PRIVACIDADE
        Os arquivos brutos podem conter nomes, chat e outros dados entregues pelo servidor do jogo.
        Compartilhe apenas o relatorio analysis.csv, ou revise os arquivos brutos antes de envia-los.
        """;

    public ContentResearchSession(string directory, string gameVersion)
    {
        DirectoryPath = Path.GetFullPath(directory);
        Directory.CreateDirectory(DirectoryPath);
        RawSegmentsPath = Path.Combine(DirectoryPath, "segments.jsonl");
        FramesPath = Path.Combine(DirectoryPath, "frames.jsonl");
        MarkersPath = Path.Combine(DirectoryPath, "markers.jsonl");
        // Passing false for append overwrites any existing files of the same name. AutoFlush
        // writes each line to disk right away, so lines already written survive an abrupt exit.
        _frames = new StreamWriter(FramesPath, false, Encoding.UTF8) { AutoFlush = true };
        _markers = new StreamWriter(MarkersPath, false, Encoding.UTF8) { AutoFlush = true };

        // The assembly version can be null, in which case "dev" is recorded instead.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "dev";
        File.WriteAllText(Path.Combine(DirectoryPath, "manifest.json"),
            JsonSerializer.Serialize(new
            {
                schema = "a2overlay-content-research/v1",
                startedAtUtc = DateTime.UtcNow,
                overlayVersion = version,
                gameVersion,
                containsStreamContents = true,
                guidance = "Pode conter nomes de personagens, mensagens e outros dados recebidos do servidor. Nao envie o diretorio inteiro sem revisar."
            }, JsonOptions), Encoding.UTF8);
        File.WriteAllText(Path.Combine(DirectoryPath, "GUIA-DE-CAPTURA.txt"), CaptureGuide, Encoding.UTF8);
    }

    public string DirectoryPath { get; }
    public string RawSegmentsPath { get; }
    public string FramesPath { get; }
    public string MarkersPath { get; }
    public long FrameCount { get; private set; }
    public int MarkerCount { get; private set; }

    /// <summary>
    /// The folder name uses local time at one-second resolution. Two sessions started in the same
    /// second get the same directory, and the second session overwrites the first one's files.
    /// </summary>
    public static string CreateDefaultDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "A2 Overlay", "content-research", DateTime.Now.ToString("yyyyMMdd-HHmmss"));

    public void RecordFrame(Aion2ObservedFrame frame)
    {
        // The line is built outside the lock to keep the locked section short. The X4 format pads
        // the hex opcode to at least four digits, so opcode 418 becomes "0x01A2". The payload is
        // stored as Base64 text.
        var line = new FrameLine(frame.Timestamp.ToUniversalTime(), frame.Opcode, $"0x{frame.Opcode:X4}",
            frame.Family.ToString(), frame.Data.Length, frame.Nested, Convert.ToBase64String(frame.Data));
        lock (_gate)
        {
            _frames.WriteLine(JsonSerializer.Serialize(line));
            FrameCount++;
        }
    }

    public void Mark(string kind, string label, DateTime? timestamp = null)
    {
        // Kind is trimmed and lowercased before validation, so " Start " is accepted as "start".
        // Any other value throws before anything is written.
        var normalizedKind = kind.Trim().ToLowerInvariant();
        if (normalizedKind is not ("start" or "end" or "mark"))
            throw new ArgumentException("O tipo deve ser start, end ou mark.", nameof(kind));
        // The label is only trimmed, so its case is kept. A label that is empty or whitespace-only
        // throws.
        var normalizedLabel = label.Trim();
        if (normalizedLabel.Length == 0) throw new ArgumentException("O marcador precisa de um nome.", nameof(label));
        // ToUniversalTime treats a timestamp of Local or Unspecified kind as local time and
        // converts it to UTC. A UTC timestamp is left unchanged.
        var line = new MarkerLine((timestamp ?? DateTime.UtcNow).ToUniversalTime(), normalizedKind, normalizedLabel);
        lock (_gate)
        {
            _markers.WriteLine(JsonSerializer.Serialize(line));
            MarkerCount++;
        }
    }

    public void Dispose()
    {
        // After this call, any further RecordFrame or Mark fails because the underlying
        // StreamWriter is disposed.
        lock (_gate) { _frames.Dispose(); _markers.Dispose(); }
    }

    /// <summary>
    /// The property names become the JSON keys of each line in frames.jsonl.
    /// </summary>
    internal sealed record FrameLine(DateTime TimestampUtc, int Opcode, string OpcodeHex, string Family,
        int Length, bool Nested, string Data);

    /// <summary>
    /// The property names become the JSON keys of each line in markers.jsonl.
    /// </summary>
    internal sealed record MarkerLine(DateTime TimestampUtc, string Kind, string Label);
}
