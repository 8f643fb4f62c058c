/*
 * Finds the newest installer listed on the archive page, downloads it to a temporary folder,
 * checks it, then runs it elevated and waits until the driver is detected. ResolveLatestAsync
 * yields a Package, DownloadAsync turns it into a local path, and RunAndWaitForInstallationAsync
 * takes that path. IsOfficial gates the listed links, the requested URI and the final URI after
 * redirects. ValidateExecutableAsync checks size, header bytes, WinVerifyTrust and the signer
 * subject before the partial file is renamed into place.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AionDPS.Aion2.Capture;
using System.Linq;
using System;

namespace AionDPS.Setup;

public static partial class NpcapInstaller
{
	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };
	private const string ArchiveUrl = "https://npcap.com/dist/";
	private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

	[DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
	private static extern uint WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, WinTrustData data);

	public sealed record Package(Version Version, Uri Uri, string FileName);

	public static async Task<Package> ResolveLatestAsync(CancellationToken cancellationToken = default)
	{
		var html = await Http.GetStringAsync(ArchiveUrl, cancellationToken);
		// Links are sorted as Version values, not strings, so npcap-1.100.exe ranks above
		// npcap-1.99.exe. A version with more than four parts fails TryParse and is dropped.
		return InstallerLink().Matches(html)
			.Select(match =>
			{
				// The href may hold HTML entities, and the decoded name is resolved relative to
				// the archive page.
				var fileName = WebUtility.HtmlDecode(match.Groups["file"].Value);
				return Version.TryParse(match.Groups["version"].Value, out var version)
					? new Package(version, new Uri(new Uri(ArchiveUrl), fileName), fileName)
					: null;
			})
			.Where(package => package is not null && IsOfficial(package.Uri))
			.OrderByDescending(package => package!.Version)
			.FirstOrDefault()
			?? throw new InvalidOperationException("O site oficial do Npcap não informou um instalador compatível.");
	}

	public static async Task<string> DownloadAsync(
		Package package,
		IProgress<int>? progress = null,
		CancellationToken cancellationToken = default)
	{
		if (!IsOfficial(package.Uri))
			throw new InvalidOperationException("O endereço do instalador não pertence ao domínio oficial do Npcap.");

		var directory = Path.Combine(Path.GetTempPath(), "A2 Overlay", "Npcap");
		Directory.CreateDirectory(directory);
		var destination = Path.Combine(directory, package.FileName);
		// Data goes to a ".download" sibling, so the final name only appears once validation has
		// passed.
		var partial = destination + ".download";

		using var response = await Http.GetAsync(package.Uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
		response.EnsureSuccessStatusCode();
		// The handler follows redirects, so RequestMessage holds the last URI reached, and it must
		// pass the same domain test.
		if (response.RequestMessage?.RequestUri is not { } finalUri || !IsOfficial(finalUri))
			throw new InvalidOperationException("O download foi redirecionado para um endereço não oficial.");
		// With no Content-Length the total is 0, so no percentages are reported until the final
		// 100. With a length of 8,000,000, reading 2,000,000 bytes reports 25.
		var total = response.Content.Headers.ContentLength ?? 0;
		await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
		// The scoped block closes the FileShare.None stream before validation reopens the file and
		// before File.Move.
		await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
		{
			var buffer = new byte[81920];
			long readTotal = 0;
			int read;
			while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
			{
				await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
				readTotal += read;
				if (total > 0)
					progress?.Report((int)Math.Clamp(readTotal * 100 / total, 0, 100));
			}
		}

		await ValidateExecutableAsync(partial, cancellationToken);
		// overwrite replaces an earlier download with the same file name.
		File.Move(partial, destination, overwrite: true);
		progress?.Report(100);
		return destination;
	}

	public static async Task<bool> RunAndWaitForInstallationAsync(string installerPath, CancellationToken cancellationToken = default)
	{
		// The "runas" verb asks Windows for elevation and works only with UseShellExecute.
		using var process = Process.Start(new ProcessStartInfo(installerPath)
		{
			UseShellExecute = true,
			Verb = "runas"
		}) ?? throw new InvalidOperationException("O instalador do Npcap não pôde ser iniciado.");
		await process.WaitForExitAsync(cancellationToken);
		// Detection can lag behind the installer's exit, so it is polled once a second up to 15
		// times, giving false after about 15 seconds.
		for (var attempt = 0; attempt < 15; attempt++)
		{
			if (NpcapAvailability.Detect().IsInstalled)
				return true;
			await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
		}
		return false;
	}

	private static async Task ValidateExecutableAsync(string path, CancellationToken cancellationToken)
	{
		var info = new FileInfo(path);
		if (info.Length < 500_000)
			throw new InvalidDataException("O arquivo baixado é menor que um instalador Npcap válido.");

		await using var stream = File.OpenRead(path);
		var signature = new byte[2];
		// A Windows executable starts with the two bytes 'M' and 'Z'.
		if (await stream.ReadAsync(signature, cancellationToken) != 2 || signature[0] != (byte)'M' || signature[1] != (byte)'Z')
			throw new InvalidDataException("O arquivo baixado não é um executável do Windows.");
		// WinVerifyTrust returns 0 only when the signature chain is trusted.
		if (!HasTrustedWindowsSignature(path))
			throw new InvalidDataException("A assinatura digital do instalador não é válida.");

		// The signer certificate's subject must contain one of two publisher names, in any case.
		using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
		if (!certificate.Subject.Contains("Nmap Software LLC", StringComparison.OrdinalIgnoreCase)
			&& !certificate.Subject.Contains("Insecure.Com LLC", StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("O instalador não foi assinado pelo fornecedor do Npcap.");
	}

	/// <summary>
	/// Requires HTTPS, a host that is the bare domain or one of its subdomains, and a path ending
	/// in ".exe". The leading dot means "othernpcap.com" fails.
	/// </summary>
	private static bool IsOfficial(Uri uri) =>
		uri.Scheme == Uri.UriSchemeHttps
		&& (uri.Host.Equals("npcap.com", StringComparison.OrdinalIgnoreCase)
			|| uri.Host.EndsWith(".npcap.com", StringComparison.OrdinalIgnoreCase))
		&& uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

	private static bool HasTrustedWindowsSignature(string path)
	{
		// Usings are disposed in reverse order, so the unmanaged path string outlives the copied
		// structure that points to it.
		using var file = new WinTrustFileInfo(path);
		using var trust = new WinTrustData(file);
		return WinVerifyTrust(nint.Zero, WinTrustActionGenericVerifyV2, trust) == 0;
	}

	/// <summary>
	/// Captures a quoted href of the form npcap-N.N[...].exe, with at least two numeric version
	/// parts.
	/// </summary>
	[GeneratedRegex("href=[\\\"'](?<file>npcap-(?<version>[0-9]+(?:\\.[0-9]+)+)\\.exe)[\\\"']", RegexOptions.IgnoreCase)]
	private static partial Regex InstallerLink();

	/// <summary>
	/// Sequential layout marshals these fields in declaration order as the native structure. They
	/// are never read in managed code.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private sealed class WinTrustFileInfo(string path) : IDisposable
	{
		private readonly uint cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>();
		private readonly nint pcwszFilePath = Marshal.StringToCoTaskMemUni(path);
		private readonly nint hFile = nint.Zero;
		private readonly nint pgKnownSubject = nint.Zero;

		public void Dispose() => Marshal.FreeCoTaskMem(pcwszFilePath);
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private sealed class WinTrustData : IDisposable
	{
		public WinTrustData(WinTrustFileInfo file)
		{
			// StructureToPtr copies the field values, including the path pointer, so the string
			// stays owned by the WinTrustFileInfo instance.
			pFile = Marshal.AllocCoTaskMem(Marshal.SizeOf(file));
			Marshal.StructureToPtr(file, pFile, fDeleteOld: false);
		}

		private readonly uint cbStruct = (uint)Marshal.SizeOf<WinTrustData>();
		private readonly nint pPolicyCallbackData = nint.Zero;
		private readonly nint pSIPClientData = nint.Zero;
		/// <summary>
		/// With this value, verification never shows a dialog.
		/// </summary>
		private readonly uint dwUIChoice = 2; // WTD_UI_NONE
		private readonly uint fdwRevocationChecks;
		private readonly uint dwUnionChoice = 1; // WTD_CHOICE_FILE
		private readonly nint pFile;
		private readonly uint dwStateAction;
		private readonly nint hWVTStateData = nint.Zero;
		private readonly nint pwszURLReference = nint.Zero;
		private readonly uint dwProvFlags = 0x00000100;
		private readonly uint dwUIContext;

		public void Dispose() => Marshal.FreeCoTaskMem(pFile);
	}
}
