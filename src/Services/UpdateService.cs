/*
 * Reads a JSON manifest from an HTTPS address stored in assembly metadata, then decides whether it
 * describes a version newer than the running one. CheckAsync returns an AvailableUpdate or null.
 * DownloadInstallerAsync consumes that result: it saves the installer to a temp folder, checks it
 * against the optional SHA-256 value, and returns the file path. The installed version comes from
 * the assembly's informational version string. The same string also goes into the User-Agent
 * header of the shared default HttpClient.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Security.Cryptography;

namespace ProjectManager.Services;

/// <summary>
/// Sha256 is null when the manifest gave none. Otherwise NormalizeChecksum has already trimmed it
/// and checked it as 64 hex characters, keeping the manifest's letter case.
/// </summary>
public sealed record AvailableUpdate(
    Version Version,
    Uri InstallerUri,
    string? Sha256);

public sealed class UpdateService
{
    /// <summary>
    /// The parameterless constructor gives every instance this one client, so connections are
    /// reused. The internal constructor accepts a different client instead.
    /// </summary>
    private static readonly HttpClient DefaultHttpClient = CreateHttpClient();
    /// <summary>
    /// Case-insensitive, so manifest keys such as "version", "installerUrl" or "sha256" still bind
    /// to UpdateManifest's properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    private readonly HttpClient _httpClient;

    public UpdateService() : this(DefaultHttpClient)
    {
    }

    internal UpdateService(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// True only when the metadata value parses as an absolute https URI. A missing URL, or one
    /// using http, counts as not configured.
    /// </summary>
    public bool IsConfigured => GetManifestUri() is not null;

    /// <summary>
    /// A check is due when intervalDays is zero or negative, when no check has happened yet, or
    /// once lastCheckUtc plus the interval has been reached. For example, a last check on day 10
    /// with an interval of 7 is due from day 17 onward, inclusive. A lastCheckUtc near
    /// DateTime.MaxValue makes AddDays throw.
    /// </summary>
    public bool IsCheckDue(DateTime? lastCheckUtc, int intervalDays, DateTime utcNow) =>
        intervalDays <= 0 || lastCheckUtc is null || lastCheckUtc.Value.AddDays(intervalDays) <= utcNow;

    public async Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Callers that skip the IsConfigured check get this exception.
        var manifestUrl = GetManifestUri() ?? throw new InvalidOperationException(
            "No update manifest URL has been configured.");
        using var response = await _httpClient.GetAsync(manifestUrl, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // A JSON literal null deserializes to null and becomes InvalidDataException here.
        // Malformed JSON throws JsonException from the deserializer instead.
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(
                stream,
                JsonOptions,
                cancellationToken)
            ?? throw new InvalidDataException("The update manifest is empty.");

        // The version must parse (for example "1.4.2") and the installer URL must be absolute
        // https. A failure in any one of these rejects the whole manifest. Missing properties
        // arrive as null and also fail here.
        if (!Version.TryParse(manifest.Version, out var latestVersion)
            || !Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var installerUri)
            || installerUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("The update manifest is invalid.");
        }

        // The checksum is validated before the version comparison, so a bad checksum throws even
        // when no newer version exists.
        var normalizedChecksum = NormalizeChecksum(manifest.Sha256);
        // The comparison is strict, so an equal version returns null. A missing version component
        // counts as lower: a manifest "1.2.0" is offered over an installed "1.2".
        return latestVersion > GetInstalledVersion()
            ? new AvailableUpdate(latestVersion, installerUri, normalizedChecksum)
            : null;
    }

    public async Task<string> DownloadInstallerAsync(
        AvailableUpdate update,
        CancellationToken cancellationToken = default)
    {
        // The file name contains the version, so downloading the same version again overwrites the
        // earlier file through File.Create.
        var downloadDirectory = Path.Combine(Path.GetTempPath(), "RALVALOR-ProjectManager", "Updates");
        Directory.CreateDirectory(downloadDirectory);
        var installerPath = Path.Combine(
            downloadDirectory,
            $"RALVALOR-Project-Manager-Setup-{update.Version}.exe");

        // ResponseHeadersRead lets the body stream straight to disk instead of first buffering the
        // whole installer in memory.
        using var response = await _httpClient.GetAsync(
            update.InstallerUri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();

        // Both streams close when this block ends, so the file is complete and released before it
        // is reopened for hashing.
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var destination = File.Create(installerPath))
        {
            await source.CopyToAsync(destination, cancellationToken);
            await destination.FlushAsync(cancellationToken);
        }

        // When the manifest gave no checksum, the file is returned without verification.
        if (update.Sha256 is not null)
        {
            await using var installerStream = File.OpenRead(installerPath);
            var hash = await SHA256.HashDataAsync(installerStream, cancellationToken);
            // Closed before a mismatch deletes the file, which an open stream would block.
            await installerStream.DisposeAsync();
            var actualChecksum = Convert.ToHexString(hash);
            // Convert.ToHexString yields uppercase, while the manifest value may be lowercase, so
            // the comparison ignores case.
            if (!string.Equals(actualChecksum, update.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(installerPath);
                throw new InvalidDataException(
                    "The downloaded installer did not pass its integrity check.");
            }
        }

        return installerPath;
    }

    internal static Version GetInstalledVersion()
    {
        // Keeps the text before the first '+' or '-', so "2.3.1-beta+abc" becomes "2.3.1". A
        // missing attribute leaves null.
        var informationalVersion = typeof(UpdateService).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?
            .Split('+', '-')[0];

        // Falls back to 0.0, which makes any parseable manifest version above 0.0 count as newer.
        return Version.TryParse(informationalVersion, out var version)
            ? version
            : new Version(0, 0);
    }

    internal static HttpClient CreateHttpClient()
    {
        var client = new HttpClient();
        var version = GetInstalledVersion();
        client.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("RALVALOR-ProjectManager", version.ToString()));
        return client;
    }

    private static Uri? GetManifestUri()
    {
        // Takes the first metadata attribute whose key matches exactly, case-sensitive, and
        // ignores any later duplicates.
        var configuredUrl = typeof(UpdateService).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(
                attribute.Key,
                "UpdateManifestUrl",
                StringComparison.Ordinal))
            ?.Value;

        return Uri.TryCreate(configuredUrl, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
                ? uri
                : null;
    }

    private static string? NormalizeChecksum(string? checksum)
    {
        if (string.IsNullOrWhiteSpace(checksum))
        {
            return null;
        }

        var normalized = checksum.Trim();
        // SHA-256 produces 32 bytes, which is 64 hex characters. Every character must be a hex
        // digit, and either letter case is accepted.
        if (normalized.Length != 64 || !normalized.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException(
                "The update manifest contains an invalid SHA-256 checksum.");
        }

        return normalized;
    }

    /// <summary>
    /// Properties stay null when the JSON omits them, and CheckAsync rejects a missing version or
    /// URL.
    /// </summary>
    private sealed class UpdateManifest
    {
        public string? Version { get; init; }
        public string? InstallerUrl { get; init; }
        public string? Sha256 { get; init; }
    }
}
