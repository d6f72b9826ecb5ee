/*
 * Tests for BackupService against a driver store folder from Stubs.UseNewStore. The constructor
 * seeds that store with two INF packages, one of class Net and one of class Display. xUnit builds
 * a new instance for each test, so the field initializer and the constructor run before every
 * test. The tests cover export, offline packs (plain and zipped), INF install including a noisy
 * error stream, cab expansion, HTTP download through LocalServer, restore point failure and
 * cleanup of old downloads.
 */
using System.Diagnostics;
using BrivaVio.Services;
using Xunit;

namespace BrivaVio.Tests;

/// <summary>BackupService run on the pnputil and expand stand-ins in stubs/.</summary>
public class BackupServiceTests
{
    private readonly string _store = Stubs.UseNewStore();

    public BackupServiceTests()
    {
        Stubs.WriteInf(Path.Combine(_store, "net"), "netrtx.inf", "Net", "Realtek");
        Stubs.WriteInf(Path.Combine(_store, "gpu"), "nvdisp.inf", "Display", "NVIDIA");
    }

    [Fact]
    public async Task ExportsEveryPackageIntoNewBackupFolder()
    {
        // Existing backup folders are recorded first, so the one this export creates can be found
        // by set difference. The empty collection expression covers a backup root that does not
        // exist yet.
        var before = Directory.Exists(BackupService.BackupRoot) ? Directory.GetDirectories(BackupService.BackupRoot) : [];

        Assert.Equal("Готово", await BackupService.ExportDriversAsync());

        var folder = Assert.Single(Directory.GetDirectories(BackupService.BackupRoot).Except(before));
        // Exported folders are named after their INF followed by "_amd64_", and sorting them makes
        // the order of the two assertions fixed.
        var exported = Directory.GetDirectories(folder).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(2, exported.Count);
        Assert.StartsWith("netrtx.inf_amd64_", exported[0]);
        Assert.StartsWith("nvdisp.inf_amd64_", exported[1]);
        // The new backup folder is removed so it does not pile up in the backup root.
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task OfflinePackLeavesDisplayOutOfNetSysAndZips()
    {
        var target = Directory.CreateTempSubdirectory("brivavio-pack-").FullName;

        // NetSys scope keeps the Net package and leaves the Display one out. The returned path is
        // a folder created directly in the target.
        var pack = await BackupService.CreateOfflinePackAsync(target, new OfflinePackOptions(OfflinePackScope.NetSys));

        Assert.Equal(target, Path.GetDirectoryName(pack));
        var drivers = Directory.GetDirectories(Path.Combine(pack, "drivers")).Select(Path.GetFileName);
        Assert.StartsWith("netrtx.inf_amd64_", Assert.Single(drivers));
        Assert.StartsWith("@echo off", File.ReadAllText(Path.Combine(pack, "install-drivers.cmd")));
        Assert.Contains("Пакетов драйверов: 1 из 1 (сеть и система, без графики)", File.ReadAllText(Path.Combine(pack, "README.txt")));

        var zipTarget = Directory.CreateTempSubdirectory("brivavio-pack-").FullName;
        // With Zip set, the result is a .zip path, and All scope puts both seeded INF files into
        // the archive.
        var zip = await BackupService.CreateOfflinePackAsync(zipTarget, new OfflinePackOptions(OfflinePackScope.All, Zip: true));
        Assert.EndsWith(".zip", zip);
        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        Assert.Equal(2, archive.Entries.Count(e => e.FullName.EndsWith(".inf")));
    }

    [Fact]
    public async Task InstallInfRefusesMissingFileAndAddsRealOne()
    {
        var inf = Stubs.WriteInf(Directory.CreateTempSubdirectory("brivavio-inf-").FullName, "newdrv.inf", "Media", "Acme");

        // A path that does not exist is refused with "INF не найден" instead of "Готово".
        Assert.Equal("INF не найден", await BackupService.InstallInfAsync(inf + ".missing"));
        Assert.Equal("Готово", await BackupService.InstallInfAsync(inf));

        // After a successful install, the package shows up in the store, and
        // ListDriverPackagesAsync reports the class and provider that WriteInf put into it.
        Assert.Contains(Directory.GetFiles(_store, "*.inf", SearchOption.AllDirectories), f => Path.GetFileName(f) == "newdrv.inf");
        var packages = await BackupService.ListDriverPackagesAsync();
        Assert.Contains(packages, p => p.OriginalName == "newdrv.inf" && p.ClassName == "Media" && p.Provider == "Acme");

        // A pnputil that fills its error pipe before it closes its output.
        var noisy = Directory.CreateTempSubdirectory("brivavio-noisy-").FullName;
        var script = Path.Combine(noisy, "pnputil.exe");
        // The script writes 1,000,000 'x' bytes to standard error and only then prints the success
        // line on standard output.
        File.WriteAllText(script, "#!/bin/sh\nhead -c 1000000 /dev/zero | tr '\\0' x >&2\necho 'Пакет драйвера успешно добавлен'\n");
        // The execute bit is needed so the script can be run under the pnputil.exe name.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting this folder ahead of the existing PATH with a ':' separator makes this pnputil
        // the one that is found.
        Environment.SetEnvironmentVariable("PATH", noisy + ":" + path);
        // WaitAsync throws TimeoutException after 30 seconds, so a call that stops making progress
        // fails the test instead of hanging it. The finally block restores PATH for the other
        // tests.
        try { Assert.Equal("Готово", await BackupService.InstallInfAsync(inf).WaitAsync(TimeSpan.FromSeconds(30))); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task ExpandCabReturnsItsInf()
    {
        var dir = Directory.CreateTempSubdirectory("brivavio-cab-").FullName;
        Stubs.WriteInf(dir, "catdrv.inf", "Net", "Intel");
        // gcab -c builds catdrv.cab in dir from catdrv.inf and catdrv.sys, and the test waits for
        // it so the cab exists before expansion.
        var gcab = Process.Start(new ProcessStartInfo("gcab", "-c catdrv.cab catdrv.inf catdrv.sys") { WorkingDirectory = dir })!;
        gcab.WaitForExit();

        var (folder, infs) = await BackupService.ExpandCabAsync(Path.Combine(dir, "catdrv.cab"));

        Assert.Equal("catdrv.inf", Path.GetFileName(Assert.Single(infs)));
        // Expanded files go into a folder under DownloadsRoot, which the test deletes afterwards.
        Assert.StartsWith(BackupService.DownloadsRoot, folder);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task DownloadFileSavesServedFileAndFailsOn404()
    {
        // LocalServer serves these bytes only at the given path, so any other path gets a 404.
        var body = "MSCF cabinet bytes"u8.ToArray();
        using var server = new LocalServer("/drivers/brivavio-test.cab", body);

        var path = await BackupService.DownloadFileAsync(server.BaseUrl + "/drivers/brivavio-test.cab");

        // The file is saved under DownloadsRoot using the last segment of the URL as its name, and
        // its bytes must match the body that was served.
        Assert.Equal(Path.Combine(BackupService.DownloadsRoot, "brivavio-test.cab"), path);
        Assert.Equal(body, File.ReadAllBytes(path!));
        File.Delete(path!);
        // A 404 response gives null rather than an exception.
        Assert.Null(await BackupService.DownloadFileAsync(server.BaseUrl + "/missing.cab"));
    }

    [Fact]
    public async Task RestorePointWithoutPowerShellReportsFailure()
    {
        // Only the absence of "Готово" is checked, since the failure text is not fixed here.
        Assert.NotEqual("Готово", await BackupService.CreateRestorePointAsync());
    }

    [Fact]
    public async Task CleanupRemovesOnlyOldDownloads()
    {
        var old = Directory.CreateDirectory(Path.Combine(BackupService.DownloadsRoot, "brivavio-test-old")).FullName;
        // The old folder is backdated 20 days, past the 14-day limit passed below, while the fresh
        // one keeps the current time.
        Directory.SetLastWriteTime(old, DateTime.Now.AddDays(-20));
        var fresh = Directory.CreateDirectory(Path.Combine(BackupService.DownloadsRoot, "brivavio-test-fresh")).FullName;

        // The count is checked with ">= 1" because other old folders may already sit in
        // DownloadsRoot.
        Assert.True(await BackupService.CleanupDownloadsAsync(14) >= 1);

        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(fresh));
        Directory.Delete(fresh);
    }
}
