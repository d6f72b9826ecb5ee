/*
 * Covers the pure rules behind the driver checks. These are converting Windows-style NVIDIA driver
 * versions to the short form and comparing them, parsing HP Image Assistant and Dell Command |
 * Update XML reports, and tolerating bad report files. It also covers OEM detection without WMI.
 * Parsed items are compared as records, so every field must match.
 */
using System.Xml.Linq;
using BrivaVio.Services;
using Xunit;

// Tests change PATH and PNPUTIL_STORE for the whole process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrivaVio.Tests;

public class RulesTests
{
    /// <summary>
    /// Expected short form: the last digit of the third part, then the fourth part padded to four
    /// digits, with a dot before the last two. So 15 and 849 give 5 and 0849, that is 508.49. A
    /// one-digit third part, a five-digit fourth part, too few parts or a non-number give null.
    /// </summary>
    [Theory]
    [InlineData("31.0.14.2420", "424.20")]
    [InlineData("31.0.15.849", "508.49")]
    [InlineData("31.0.9.2420", null)]
    [InlineData("31.0.15.12345", null)]
    [InlineData("552.22", null)]
    [InlineData("31.0.x.2420", null)]
    public void NvidiaVersionConversion(string windows, string? expected) =>
        Assert.Equal(expected, NvidiaDriverService.TryConvertToNvidiaVersion(windows));

    /// <summary>
    /// Minors compare as integers, so 552.22 beats 552.5. A four-part latest version is not counted
    /// as newer.
    /// </summary>
    [Theory]
    [InlineData("552.22", "551.86", true)]
    [InlineData("552.22", "552.5", true)]
    [InlineData("552.5", "552.22", false)]
    [InlineData("31.0.15.5222", "424.20", false)]
    public void NvidiaIsNewerComparesMajorThenIntegerMinor(string latest, string installed, bool expected) =>
        Assert.Equal(expected, NvidiaDriverService.IsNewer(latest, installed));

    [Fact]
    public void ParsesHpImageAssistantReport()
    {
        var doc = XDocument.Parse("""
            <HPIA>
              <Recommendations>
                <DriverRecommendations>
                  <Recommendation>
                    <TargetComponent>Intel Graphics</TargetComponent>
                    <Solution>
                      <Softpaq>
                        <Name>Intel Graphics Driver</Name>
                        <Version>31.0.101.5333</Version>
                        <Id>sp140123</Id>
                        <Category>Driver - Graphics</Category>
                      </Softpaq>
                    </Solution>
                  </Recommendation>
                  <Recommendation>
                    <Solution>
                      <Softpaq>
                        <Name>Realtek Audio Driver</Name>
                        <Version>6.0.9549.1</Version>
                        <Id>sp150002</Id>
                        <Category>Driver - Audio</Category>
                      </Softpaq>
                    </Solution>
                  </Recommendation>
                </DriverRecommendations>
              </Recommendations>
            </HPIA>
            """);

        // The second recommendation has no TargetComponent yet is still returned. Titles come from
        // the Softpaq Name, in document order.
        var items = OemReportParser.Parse(doc, "HP Image Assistant");

        Assert.Equal(2, items.Count);
        Assert.Equal(new OemUpdateItem("HP Image Assistant", "Intel Graphics Driver", "31.0.101.5333",
            "Driver - Graphics", "sp140123"), items[0]);
        Assert.Equal("sp150002", items[1].Id);
    }

    [Fact]
    public void ParsesDellCommandUpdateReportAndDropsDuplicates()
    {
        var doc = XDocument.Parse("""
            <updates>
              <update>
                <name>Intel Chipset Device Software</name>
                <version>10.1.19444.8378</version>
                <date>2024-01-10</date>
                <urgency>Recommended</urgency>
                <type>Driver</type>
                <category>Chipset</category>
                <file>https://dl.dell.com/FOLDER1/Intel-Chipset.EXE</file>
                <size>12345</size>
                <packageID>6XF0T</packageID>
              </update>
              <update>
                <name>Intel Chipset Device Software</name>
                <version>10.1.19444.8378</version>
                <packageID>6XF0T</packageID>
              </update>
              <update>
                <name>Realtek Audio</name>
                <version>6.0.9549.1</version>
                <category>Audio</category>
                <packageID>R1234</packageID>
              </update>
            </updates>
            """);

        // The repeated 6XF0T entry is dropped and the first kept, as its Chipset category shows.
        // Extra fields such as date, file and size are ignored.
        var items = OemReportParser.Parse(doc, "Dell Command | Update");

        Assert.Equal(2, items.Count);
        Assert.Equal(new OemUpdateItem("Dell Command | Update", "Intel Chipset Device Software",
            "10.1.19444.8378", "Chipset", "6XF0T"), items[0]);
        Assert.Equal("Realtek Audio", items[1].Title);
    }

    [Fact]
    public void ReportParserFileIgnoresMissingAndInvalidFiles()
    {
        var bad = Path.GetTempFileName();
        File.WriteAllText(bad, "<updates><update>");
        // A truncated document and a missing file both yield an empty list rather than an
        // exception.
        Assert.Empty(OemReportParser.ParseFile(bad, "x"));
        Assert.Empty(OemReportParser.ParseFile(bad + ".missing", "x"));
        File.Delete(bad);
    }

    [Fact]
    public void DetectWithoutWmiGivesUnknownMakerAndNoTool()
    {
        // Without WMI the vendor stays Unknown with its display text, no tool and an empty support
        // URL. FindTool finds no Dell tool either.
        var info = OemSupportService.Detect();

        Assert.Equal(OemVendor.Unknown, info.Vendor);
        Assert.Equal("не определён", info.VendorDisplay);
        Assert.Null(info.InstalledTool);
        Assert.Equal("", info.SupportUrl);
        Assert.Null(OemSupportService.FindTool(OemVendor.Dell));
    }
}
