/*
 * Finds, downloads, verifies and applies app updates through Velopack, reading the feed once from
 * an environment variable or a bundled JSON file. When the app runs from a "current" folder,
 * packages are downloaded straight into the sibling "packages" folder with retries and size and
 * hash checks. A JSON marker there records the verified release so PendingUpdate can find it after
 * a restart; in any other layout Velopack's own download is used. Callers go from CheckAsync to
 * DownloadAsync with its result, then to ApplyAndRestart with PendingUpdate, and each of these
 * throws InvalidOperationException when no HTTPS feed is configured.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Velopack;

namespace AionDPS.Update;

/// <summary>Wrapper estreito do Velopack usado pelo programa principal A2 Overlay.</summary>
public static class UpdateService
{
    /// <summary>
    /// Lazy, so the environment and file are read only on first use. Manager depends on it through
    /// IsConfigured.
    /// </summary>
    private static readonly Lazy<Channel> Configuration = new(LoadChannel);
    /// <summary>
    /// Holds null when the feed is not an absolute HTTPS URL, and RequiredManager turns that null
    /// into an exception.
    /// </summary>
    private static readonly Lazy<UpdateManager?> Manager = new(CreateManager);
    /// <summary>
    /// HttpClient's default 100-second timeout would otherwise cut off long downloads, so
    /// cancellation relies only on the caller's token.
    /// </summary>
    private static readonly HttpClient DownloadClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Last verified asset for this process, while the marker file carries it across restarts.
    /// </summary>
    private static VelopackAsset? _downloadedUpdate;

    /// <summary>Feed configurado no pacote ou por variável de ambiente.</summary>
    public static string FeedUrl => Configuration.Value.FeedUrl;

    /// <summary>Indica se há um feed HTTPS configurado para este pacote.</summary>
    public static bool IsConfigured => Uri.TryCreate(FeedUrl, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>Somente uma instalação Velopack pode baixar e aplicar pacotes.</summary>
    public static bool CanUpdate => Manager.Value?.IsInstalled == true;

    /// <summary>Última release já baixada e validada, pendente de aplicação.</summary>
    public static VelopackAsset? PendingUpdate
    {
        get
        {
            var manager = Manager.Value;
            if (manager?.IsInstalled != true) return null;
            // The in-memory asset is tried first, then the marker on disk. Both must be newer than
            // the installed version and still match a cached file, so an update that has already
            // been applied drops out here.
            var pending = ValidPendingAsset(_downloadedUpdate, manager.CurrentVersion) ?? LoadPendingAsset(manager.CurrentVersion);
            if (pending is not null) return pending;
            // Falls back to Velopack's own pending-restart state, treating file errors there as no
            // pending update.
            try
            {
                return manager.UpdatePendingRestart;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                return null;
            }
        }
    }

    public static Task<UpdateInfo?> CheckAsync()
    {
        return RequiredManager().CheckForUpdatesAsync();
    }

    public static async Task DownloadAsync(
        UpdateInfo update,
        Action<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var manager = RequiredManager();
        var asset = update.TargetFullRelease;
        var targetPath = CachedPackagePath(asset.FileName);
        // An empty file name or a layout without a "current" folder leaves the download to
        // Velopack, and in that case no marker is written.
        if (targetPath is null)
        {
            await manager.DownloadUpdatesAsync(update, progress, cancellationToken);
            return;
        }

        var packageDirectory = Path.GetDirectoryName(targetPath)!;
        Directory.CreateDirectory(packageDirectory);
        // A package already on disk with a matching size and matching hashes is reused without
        // downloading.
        if (CachedPackageMatches(targetPath, asset.Size, asset.SHA1, asset.SHA256))
        {
            RememberPendingAsset(asset);
            progress?.Invoke(100);
            return;
        }

        // The package is written to a ".download" sibling and moved into place only after
        // verification, so the final path never holds a partial file.
        var temporaryPath = targetPath + ".download";
        // The trailing slash is needed because a feed ending in "/releases" would otherwise have
        // its "releases" segment replaced instead of having the escaped file name appended to it.
        var packageUri = new Uri(new Uri(FeedUrl.TrimEnd('/') + "/"), Uri.EscapeDataString(asset.FileName));
        Exception? lastError = null;
        // Allows up to three attempts, waiting 1 s and then 2 s between them. Cancellation escapes
        // at once because the catch excludes OperationCanceledException.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Clears leftovers from an earlier attempt, since DownloadPackageAsync opens its file
            // with CreateNew and fails if the file already exists.
            DeleteIfPresent(temporaryPath);
            DeleteIfPresent(targetPath);
            try
            {
                await DownloadPackageAsync(packageUri, temporaryPath, asset.Size, progress, cancellationToken);
                if (!CachedPackageMatches(temporaryPath, asset.Size, asset.SHA1, asset.SHA256))
                    throw new InvalidDataException("O pacote baixado não corresponde ao tamanho ou hash publicado.");
                File.Move(temporaryPath, targetPath, overwrite: true);
                RememberPendingAsset(asset);
                progress?.Invoke(100);
                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lastError = ex;
                DeleteIfPresent(temporaryPath);
                DeleteIfPresent(targetPath);
                if (attempt == 3) break;
                await Task.Delay(attempt * 1000, cancellationToken);
            }
        }
        DeleteIfPresent(temporaryPath);
        // After the third failure, the last error is kept as the inner exception.
        throw new InvalidDataException("Não foi possível baixar um pacote de atualização íntegro após três tentativas.", lastError);
    }

    public static void ApplyAndRestart(VelopackAsset update)
    {
        RequiredManager().ApplyUpdatesAndRestart(update);
    }

    private static string? CachedPackagePath(string fileName)
    {
        // Keeps only the file-name part of the feed-supplied name, so the package path stays
        // inside the packages folder.
        var safeFileName = Path.GetFileName(fileName);
        if (safeFileName.Length == 0) return null;
        var baseDirectory = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Only a base folder named "current" (compared case-insensitively) qualifies. For example,
        // a base of X\current\ gives X\packages\<name>.
        if (!baseDirectory.Name.Equals("current", StringComparison.OrdinalIgnoreCase) || baseDirectory.Parent is null) return null;
        return Path.Combine(baseDirectory.Parent.FullName, "packages", safeFileName);
    }

    private static string? PendingMarkerPath()
    {
        // The placeholder name only reuses the folder check, because the marker lives in the same
        // packages folder.
        var anyPackage = CachedPackagePath("pending.marker");
        return anyPackage is null ? null : Path.Combine(Path.GetDirectoryName(anyPackage)!, ".a2overlay-ready.json");
    }

    private static void RememberPendingAsset(VelopackAsset asset)
    {
        // Set before the marker write, so the in-memory value holds even if writing the marker
        // fails.
        _downloadedUpdate = asset;
        var markerPath = PendingMarkerPath();
        if (markerPath is null) return;
        var marker = new PendingAssetMarker(
            asset.PackageId ?? "A2Overlay",
            asset.Version.ToString(),
            asset.FileName,
            asset.SHA1,
            asset.SHA256,
            asset.Size,
            asset.NotesMarkdown,
            asset.NotesHTML);
        // Writing to a temp file and then moving it means a reader never sees a half-written
        // marker. Write errors are swallowed after the temp file is removed.
        var temporaryPath = markerPath + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(marker));
            File.Move(temporaryPath, markerPath, overwrite: true);
        }
        catch (IOException) { DeleteIfPresent(temporaryPath); }
        catch (UnauthorizedAccessException) { DeleteIfPresent(temporaryPath); }
    }

    private static VelopackAsset? LoadPendingAsset(SemanticVersion? currentVersion)
    {
        var markerPath = PendingMarkerPath();
        if (markerPath is null || !File.Exists(markerPath)) return null;
        try
        {
            var marker = JsonSerializer.Deserialize<PendingAssetMarker>(File.ReadAllText(markerPath));
            // A marker that cannot be read or parsed is deleted, so it is not parsed again on
            // every read of PendingUpdate.
            if (marker is null || !SemanticVersion.TryParse(marker.Version, out var version))
            {
                DeleteIfPresent(markerPath);
                return null;
            }
            var asset = new VelopackAsset
            {
                PackageId = marker.PackageId,
                Version = version,
                Type = VelopackAssetType.Full,
                FileName = marker.FileName,
                SHA1 = marker.SHA1,
                SHA256 = marker.SHA256,
                Size = marker.Size,
                NotesMarkdown = marker.NotesMarkdown,
                NotesHTML = marker.NotesHTML
            };
            // The marker is removed once its version is no longer newer or its package no longer
            // matches, as happens after the update has been applied.
            var valid = ValidPendingAsset(asset, currentVersion);
            if (valid is null) DeleteIfPresent(markerPath);
            return valid;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            DeleteIfPresent(markerPath);
            return null;
        }
    }

    private static VelopackAsset? ValidPendingAsset(VelopackAsset? asset, SemanticVersion? currentVersion)
    {
        // A null current version skips the version test, while an equal or older version is
        // rejected.
        if (asset is null || (currentVersion is not null && asset.Version.CompareTo(currentVersion) <= 0)) return null;
        var packagePath = CachedPackagePath(asset.FileName);
        return packagePath is not null && CachedPackageMatches(packagePath, asset.Size, asset.SHA1, asset.SHA256) ? asset : null;
    }

    internal static bool CachedPackageMatches(string path, long expectedSize, string expectedSha1, string? expectedSha256 = null)
    {
        if (!File.Exists(path)) return false;
        var info = new FileInfo(path);
        // A size of zero or less skips the length test, and blank hashes skip their own tests.
        // With neither a size nor a hash, any existing file matches.
        if (expectedSize > 0 && info.Length != expectedSize) return false;
        if (!string.IsNullOrWhiteSpace(expectedSha1))
        {
            // Each hash reopens and reads the whole file. The hex is compared case-insensitively
            // against the trimmed expected value.
            using var sha1Stream = File.OpenRead(path);
            var actual = Convert.ToHexString(SHA1.HashData(sha1Stream));
            if (!actual.Equals(expectedSha1.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        }
        if (!string.IsNullOrWhiteSpace(expectedSha256))
        {
            using var sha256Stream = File.OpenRead(path);
            var actual = Convert.ToHexString(SHA256.HashData(sha256Stream));
            if (!actual.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    private static async Task DownloadPackageAsync(
        Uri packageUri,
        string destination,
        long expectedSize,
        Action<int>? progress,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory.
        using var response = await DownloadClient.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Fails early when Content-Length disagrees with the expected size, but a missing header
        // is let through.
        if (expectedSize > 0 && response.Content.Headers.ContentLength is { } announcedSize && announcedSize != expectedSize)
            throw new InvalidDataException($"O servidor anunciou {announcedSize} bytes; eram esperados {expectedSize}.");

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
        try
        {
            long received = 0;
            var lastProgress = -1;
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                // Capped at 99, so only the caller reports 100, after verification. For example,
                // 50 MB received of 200 MB gives 25, and an unknown size reports 0 throughout.
                var percent = expectedSize > 0 ? (int)Math.Clamp(received * 100 / expectedSize, 0, 99) : 0;
                // The callback fires only when the whole percentage changes.
                if (percent != lastProgress)
                {
                    lastProgress = percent;
                    progress?.Invoke(percent);
                }
            }
            await target.FlushAsync(cancellationToken);
            // A body shorter than expected is caught here, and a longer one is caught by the size
            // test in CachedPackageMatches.
            if (expectedSize > 0 && received != expectedSize)
                throw new EndOfStreamException($"O download terminou com {received} de {expectedSize} bytes.");
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    private static void DeleteIfPresent(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    private static UpdateManager RequiredManager()
    {
        return Manager.Value ?? throw new InvalidOperationException("O canal de atualizações do A2 Overlay ainda não foi configurado.");
    }

    private static UpdateManager? CreateManager()
    {
        // Reading IsConfigured here goes through FeedUrl, which forces Configuration to load
        // first.
        if (!IsConfigured) return null;
        // Mantém a integração padrão com o Velopack do pacote principal.
        return new UpdateManager(FeedUrl);
    }

    private static Channel LoadChannel()
    {
        // A non-blank environment variable, once trimmed, takes precedence over the bundled file.
        var overrideUrl = Environment.GetEnvironmentVariable("A2_OVERLAY_UPDATE_FEED");
        if (!string.IsNullOrWhiteSpace(overrideUrl)) return new Channel(overrideUrl.Trim());

        var path = Path.Combine(AppContext.BaseDirectory, "assets", "app", "update-channel.json");
        try
        {
            // A missing file, a JSON null or invalid JSON all yield an empty feed, which leaves
            // IsConfigured false, while other I/O errors propagate.
            if (!File.Exists(path)) return new Channel();
            return JsonSerializer.Deserialize<Channel>(File.ReadAllText(path), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new Channel();
        }
        catch (JsonException)
        {
            return new Channel();
        }
    }

    private sealed record Channel(string FeedUrl = "");
    /// <summary>
    /// The property names of this record become the keys of the JSON marker.
    /// </summary>
    private sealed record PendingAssetMarker(
        string PackageId,
        string Version,
        string FileName,
        string SHA1,
        string SHA256,
        long Size,
        string NotesMarkdown,
        string NotesHTML);
}
