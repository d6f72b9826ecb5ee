/*
 * Tests SelfUpdateService downloading from a LocalServer, and deciding from a JSON manifest
 * whether to offer an update.
 */
using System.Text;
using BrivaVio.Services;
using Xunit;

namespace BrivaVio.Tests;

public class SelfUpdateServiceTests
{
    [Fact]
    public async Task DownloadSavesFileWithProgressAnd404GivesNull()
    {
        var body = new byte[300_000];
        // The fixed seed keeps the 300,000 bytes identical on every run.
        new Random(7).NextBytes(body);
        using var server = new LocalServer("/brivavio/BrivaVio.exe", body);
        var progress = new Recorder<double>();

        var path = await SelfUpdateService.DownloadAsync(
            new SelfUpdateInfo("1.2.0", "", server.BaseUrl + "/brivavio/BrivaVio.exe"), progress);

        Assert.NotNull(path);
        Assert.Equal(body, File.ReadAllBytes(path));
        // The last progress report must be exactly 100. A 404 yields null, and a null progress
        // sink is accepted.
        Assert.Equal(100, progress.Values[^1]);
        Assert.Null(await SelfUpdateService.DownloadAsync(new SelfUpdateInfo("1.2.0", "", server.BaseUrl + "/missing.exe"), null));
    }

    [Theory]
    [InlineData("1.2.0", true)]
    [InlineData("1.0", false)]
    [InlineData("0.9.9", false)]
    [InlineData("not-a-version", false)]
    public void ManifestIsOfferedOnlyWhenNewer(string version, bool offered)
    {
        var json = $$"""{"version":"{{version}}","notes":"Исправления","url":"https://vendor.example/BrivaVio.exe"}""";

        // The current version is 1.0.0.0. Only a parseable, strictly newer version returns info,
        // which must equal the manifest's fields as a record.
        var info = SelfUpdateService.ParseManifest(json, new Version(1, 0, 0, 0));

        Assert.Equal(offered ? new SelfUpdateInfo(version, "Исправления", "https://vendor.example/BrivaVio.exe") : null, info);
    }
}
