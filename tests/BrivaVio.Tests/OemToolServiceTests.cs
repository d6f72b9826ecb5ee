/*
 * Runs OemToolService against a bash script written as dcu-cli.exe. Each test writes a fresh
 * script, puts it in an OemToolInfo inside a fixed Dell OemInfo, and runs a scan or a driver
 * install. It then checks the arguments, the collected output lines, the report folder, the parsed
 * updates and the summary. Other cases cover exit codes, tools without a command-line mode and a
 * missing executable, and the last theory checks the support links built from update IDs.
 */
using BrivaVio.Services;
using Xunit;

namespace BrivaVio.Tests;

public class OemToolServiceTests
{
    /// <summary>
    /// Only the tool varies between tests; maker, model and serial stay fixed.
    /// </summary>
    private static OemInfo Info(OemToolInfo? tool) =>
        new(OemVendor.Dell, "Dell", "Latitude 5440", "ABC1234", "Dell Inc. 0XYZ", "Intel Iris Xe", "", tool);

    /// <summary>A Dell Command | Update stand-in: echoes its arguments and writes a report into -report=.</summary>
    private static string DellStandIn(int exitCode = 0)
    {
        // Each call gets its own temp folder, so scripts from different tests never collide.
        var script = Path.Combine(Directory.CreateTempSubdirectory("brivavio-dcu-").FullName, "dcu-cli.exe");
        // The $$ raw string makes only {{exitCode}} an interpolation hole and leaves the shell's
        // ${...} literal. The script echoes its arguments and writes one-update XML into the
        // -report= folder when one is given. It then prints a line to stderr and exits with the
        // requested code.
        File.WriteAllText(script, $$"""
            #!/usr/bin/env bash
            echo "args: $*"
            for a in "$@"; do case "$a" in -report=*) dir="${a#-report=}";; esac; done
            if [ -n "${dir:-}" ]; then
              printf '<updates><update><name>Intel Chipset Device Software</name><version>10.1.19444.8378</version><category>Chipset</category><packageID>6XF0T</packageID></update></updates>' > "$dir/DCUApplicableUpdates.xml"
            fi
            echo "Check for updates completed" >&2
            exit {{exitCode}}
            """);
        // The script must carry the execute bit to be started as a process.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return script;
    }

    [Fact]
    public async Task DellScanReturnsReportUpdatesFolderAndOutput()
    {
        var tool = new OemToolInfo(OemTool.DellCommandUpdate, "Dell Command | Update", DellStandIn());

        var result = await OemToolService.RunScanAsync(Info(tool), default);

        Assert.True(result.Ok, result.Summary);
        Assert.True(Directory.Exists(result.ReportPath));
        // The service creates the report folder and passes it as -report=. The stderr line found
        // in Lines shows that both output streams are collected.
        Assert.Contains($"args: /scan -report={result.ReportPath}", result.Lines);
        Assert.Contains("Check for updates completed", result.Lines);
        var update = Assert.Single(result.Updates!);
        Assert.Equal(new OemUpdateItem("Dell Command | Update", "Intel Chipset Device Software", "10.1.19444.8378",
            "Chipset", "6XF0T"), update);
        Assert.Equal("Dell Command | Update: выполнено (код 0), обновлений найдено: 1.", result.Summary);
    }

    [Fact]
    public async Task DellInstallIsDriversOnlyWithoutReboot()
    {
        var tool = new OemToolInfo(OemTool.DellCommandUpdate, "Dell Command | Update", DellStandIn());

        var result = await OemToolService.RunInstallDriversAsync(Info(tool), default);

        Assert.True(result.Ok, result.Summary);
        Assert.Contains("args: /applyUpdates -updateType=driver -reboot=disable", result.Lines);
    }

    /// <summary>
    /// Exit code 1 still counts as success but the summary mentions a reboot; code 2 is a failure.
    /// </summary>
    [Theory]
    [InlineData(1, true, "нужна перезагрузка (код 1)")]
    [InlineData(2, false, "ошибка (код 2)")]
    public async Task DellExitCodeIsToldInWords(int exitCode, bool ok, string words)
    {
        var tool = new OemToolInfo(OemTool.DellCommandUpdate, "Dell Command | Update", DellStandIn(exitCode));

        var result = await OemToolService.RunScanAsync(Info(tool), default);

        Assert.Equal(ok, result.Ok);
        Assert.Contains(words, result.Summary);
    }

    [Fact]
    public async Task ToolsWithoutCommandLineRunNothing()
    {
        var myAsus = new OemToolInfo(OemTool.AsusMyAsus, "MyASUS", "/bin/false");
        var scan = await OemToolService.RunScanAsync(Info(myAsus), default);
        Assert.False(scan.Ok);
        Assert.Contains("MyASUS", scan.Summary);
        // No lines and no report folder show that nothing was started, even though /bin/false
        // exists.
        Assert.Empty(scan.Lines);
        Assert.Null(scan.ReportPath);

        var hpia = new OemToolInfo(OemTool.Hpia, "HP Image Assistant", "/bin/true");
        // The HP Image Assistant tool gets no driver install, even with an executable that always
        // succeeds.
        Assert.False((await OemToolService.RunInstallDriversAsync(Info(hpia), default)).Ok);
    }

    [Fact]
    public async Task ToolThatFailsToStartGivesErrorInSummary()
    {
        var tool = new OemToolInfo(OemTool.DellCommandUpdate, "Dell Command | Update", "/nonexistent/dcu-cli.exe");

        var result = await OemToolService.RunScanAsync(Info(tool), default);

        Assert.False(result.Ok);
        Assert.Contains("не удалось запустить", result.Summary);
    }

    /// <summary>
    /// HP IDs, with or without the sp prefix, link into a folder of 500 numbers, and 140500 still
    /// falls in sp140001-140500. Non-numeric HP IDs, blank IDs and the MSI Center source give an
    /// empty link. Lenovo IDs are URL-escaped, so &amp; becomes %26.
    /// </summary>
    [Theory]
    [InlineData("HP Image Assistant", "sp140123", "https://ftp.hp.com/pub/softpaq/sp140001-140500/sp140123.html")]
    [InlineData("HP Image Assistant", "140500", "https://ftp.hp.com/pub/softpaq/sp140001-140500/sp140500.html")]
    [InlineData("HP Image Assistant", "Intel-Graphics", "")]
    [InlineData("Dell Command | Update", "6XF0T", "https://www.dell.com/support/home/drivers/driversdetails?driverid=6XF0T")]
    [InlineData("Lenovo System Update", "n3ewu07w&x", "https://pcsupport.lenovo.com/search?query=n3ewu07w%26x")]
    [InlineData("Dell Command | Update", "  ", "")]
    [InlineData("MSI Center", "12345", "")]
    public void UpdateLinks(string source, string id, string expected) =>
        Assert.Equal(expected, OemUpdateLinks.Build(new OemUpdateItem(source, "Update", "1.0", "Driver", id)));
}
