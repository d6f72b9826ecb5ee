/*
 * Checks ReportService end to end. BuildReport turns devices, Windows updates, OEM info and OEM
 * updates into text, Save writes it, and the file is read back to check encoding, content and
 * section layout. A second test covers a null OEM with every list empty.
 */
using BrivaVio.Models;
using BrivaVio.Services;
using Xunit;

namespace BrivaVio.Tests;

public class ReportServiceTests
{
    [Fact]
    public void BuildsAndSavesReport()
    {
        var devices = new[]
        {
            new DriverDevice { Name = "Realtek PCIe GbE", DeviceClass = "Net", DriverVersion = "10.1.2.3",
                DriverDate = "02.01.2024", Manufacturer = "Realtek", Status = "OK", HardwareId = @"PCI\VEN_10EC&DEV_8168" },
            new DriverDevice { Name = "Unknown device", DeviceClass = "Other", Status = "Error (код 28)",
                HardwareId = @"ACPI\VEN_ABCD", IsProblem = true },
        };
        var updates = new[] { new DriverUpdateItem { Title = "Intel - Display - 31.0.101.5333", Version = "31.0.101.5333" } };
        var oem = new OemInfo(OemVendor.Dell, "Dell", "Latitude 5440", "ABC1234", "Dell Inc. 0XYZ", "Intel Iris Xe",
            "https://www.dell.com/support/home/en-us", new OemToolInfo(OemTool.DellCommandUpdate, "Dell Command | Update", ""));
        var oemUpdates = new[] { new OemUpdateItem("Dell Command | Update", "Intel Chipset", "10.1", "Chipset", "6XF0T") };
        // SuggestedName yields only a file name, so it is joined onto a fresh temp folder.
        var path = Path.Combine(Directory.CreateTempSubdirectory("brivavio-report-").FullName, ReportService.SuggestedName());

        ReportService.Save(path, ReportService.BuildReport(devices, updates, oem, oemUpdates));

        var bytes = File.ReadAllBytes(path);
        // The file must start with the three-byte UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var text = File.ReadAllText(path);
        foreach (var expected in new[] { "Realtek PCIe GbE", "Unknown device", "Intel - Display - 31.0.101.5333",
                     "Latitude 5440", "ABC1234", "Dell Command | Update", "Intel Chipset", Environment.MachineName })
            Assert.Contains(expected, text);
        // This range slice needs the problems heading to come before the all-devices heading. Only
        // devices with IsProblem set may appear between the two.
        var problems = text[text.IndexOf("Проблемные устройства:")..text.IndexOf("Все устройства:")];
        Assert.Contains("Unknown device", problems);
        Assert.DoesNotContain("Realtek", problems);
        // With a known maker, the unknown-maker text must not appear anywhere.
        Assert.DoesNotContain("не определён", text);
        // The name must be eight digits, a dash and four digits, followed by .txt.
        Assert.Matches(@"^brivavio-report-\d{8}-\d{4}\.txt$", ReportService.SuggestedName());
    }

    [Fact]
    public void ReportWithoutOemInfoSaysMakerUnknownAndEmptySections()
    {
        var text = ReportService.BuildReport(Array.Empty<DriverDevice>(), Array.Empty<DriverUpdateItem>(), null,
            Array.Empty<OemUpdateItem>());

        Assert.Contains("Производитель не определён.", text);
        Assert.Contains("обновлений нет", text);
    }
}
