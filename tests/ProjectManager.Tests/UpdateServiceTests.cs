/*
 * UpdateService is run against a fake HTTP host that serves a JSON manifest (version, installer
 * URL and SHA-256) and the installer bytes. The tests check that only a newer version is reported,
 * that a download is kept only when its hash matches, and how the check interval is applied.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ProjectManager.Services;

namespace ProjectManager.Tests;

/// <summary>
/// The update server is played by an HttpMessageHandler that answers the manifest address (set by
/// UpdateManifestUrl in this project's build file) and the installer address.
/// </summary>
public class UpdateServiceTests
{
    /// <summary>
    /// These fixed bytes let each test compute the expected hash itself.
    /// </summary>
    private static readonly byte[] Installer = Encoding.UTF8.GetBytes("installer bytes");

    private sealed class UpdateHost(string version, string sha256) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Routing looks only at the path, so the manifest's host name never has to resolve.
            // Any other path gets null content and a 404.
            HttpContent content = request.RequestUri!.AbsolutePath switch
            {
                "/manifest.json" => new StringContent($$"""{"version":"{{version}}","installerUrl":"https://updates.example.com/setup.exe","sha256":"{{sha256}}"}"""),
                "/setup.exe" => new ByteArrayContent(Installer),
                _ => null!
            };
            return Task.FromResult(new HttpResponseMessage(content is null ? HttpStatusCode.NotFound : HttpStatusCode.OK) { Content = content });
        }
    }

    private static UpdateService Service(string version, string sha256) => new(new HttpClient(new UpdateHost(version, sha256)));

    [Fact]
    public async Task CheckFindsANewerVersionAndDownloadsAVerifiedInstaller()
    {
        // Convert.ToHexString gives uppercase while the manifest carries lowercase, so the
        // checksum match must ignore case.
        var checksum = Convert.ToHexString(SHA256.HashData(Installer));
        var service = Service("99.1", checksum.ToLowerInvariant());

        Assert.True(service.IsConfigured);
        var update = await service.CheckAsync();
        Assert.Equal(new Version(99, 1), update!.Version);

        var path = await service.DownloadInstallerAsync(update);
        try
        {
            Assert.Equal(checksum, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))));
        }
        finally
        {
            // The downloaded installer is deleted even when the assertion fails.
            File.Delete(path);
        }

        // A manifest version equal to the installed version is not newer, so CheckAsync returns
        // null.
        Assert.Null(await Service(UpdateService.GetInstalledVersion().ToString(), checksum).CheckAsync());
    }

    [Fact]
    public async Task MismatchedChecksumIsRejectedAndTheFileRemoved()
    {
        var verified = Service("99.2", Convert.ToHexString(SHA256.HashData(Installer)));
        // This verified download shows where the installer for version 99.2 lands. The later
        // assertion relies on the rejected download using that same path and deleting it.
        var installerPath = await verified.DownloadInstallerAsync((await verified.CheckAsync())!);
        // A well-formed 64-character hex value that differs from the real digest passes the
        // manifest check but fails at download.
        var service = Service("99.2", new string('0', 64));
        var update = await service.CheckAsync();

        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadInstallerAsync(update!));
        Assert.False(File.Exists(installerPath));
        // A checksum that is not hex is rejected already when the manifest is read.
        await Assert.ThrowsAsync<InvalidDataException>(() => Service("99.2", "not-a-checksum").CheckAsync());
    }

    [Fact]
    public void CheckIsDueOnlyAfterTheInterval()
    {
        var service = new UpdateService();
        var now = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);

        // No earlier check means a check is due. After six days of a seven-day interval it is not
        // due. Exactly seven days is due, since the boundary counts. An interval of 0 is due at
        // once.
        Assert.True(service.IsCheckDue(null, 7, now));
        Assert.False(service.IsCheckDue(now.AddDays(-6), 7, now));
        Assert.True(service.IsCheckDue(now.AddDays(-7), 7, now));
        Assert.True(service.IsCheckDue(now, 0, now));
    }
}
