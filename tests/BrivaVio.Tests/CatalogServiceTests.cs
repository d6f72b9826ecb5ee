/*
 * Tests CatalogService's two parsers on hand-written HTML, with no network access. Row reproduces
 * the id layout that ParseSearchPage expects, with extra cells the parser skips. The download
 * tests use a script reply containing several url assignments.
 */
using BrivaVio.Services;
using Xunit;

namespace BrivaVio.Tests;

public class CatalogServiceTests
{
    /// <summary>
    /// Cell C0 (checkbox) and cell C7 (button) are never read, because Column asks only for k from
    /// 1 to 5. The C6 cell also has a hidden span that must not reach Size.
    /// </summary>
    private static string Row(string guid, int n, string title, string version, string size) => $"""
        <tr id="{guid}_R{n}">
          <td class="resultsbottomBorder" id="{guid}_C0_R{n}"><input type="checkbox"/></td>
          <td class="resultsbottomBorder" id="{guid}_C1_R{n}">
            <a id="{guid}_link" href="javascript:void(0);">
              {title}
            </a>
          </td>
          <td id="{guid}_C2_R{n}"> Windows 10 and later drivers,
             Windows 11 </td>
          <td id="{guid}_C3_R{n}">Drivers (Networking)</td>
          <td id="{guid}_C4_R{n}">5/6/2024</td>
          <td id="{guid}_C5_R{n}">{version}</td>
          <td id="{guid}_C6_R{n}"><span id="{guid}_size">{size}</span><span style="display:none">1258291</span></td>
          <td id="{guid}_C7_R{n}"><input id="{guid}" class="flatBlueButtonDownload" type="button" value="Download"/></td>
        </tr>
        """;

    [Fact]
    public void ParsesSearchPageRows()
    {
        // The header row's id has no "_R{n}" suffix, so the row pattern skips it and only the two
        // result rows count.
        var html = "<html><table id=\"ctl00_catalogBody_updateMatches\"><tr id=\"headerRow\"><td>Title</td></tr>"
            + Row("3f1b6c2e-0d4a-4c38-9d51-0a2b9c7e8f10", 1, "Realtek &amp; Co - Net - 10.1.2.3", "10.1.2.3", "1.2 MB")
            + Row("a6e0c1d2-7b3f-4e59-8a10-5c4d3e2f1a09", 2, "Intel - Net - 22.0.0.1", "22.0.0.1", "700 KB")
            + "</table></html>";

        var items = CatalogService.ParseSearchPage(html);

        Assert.Equal(2, items.Count);
        // The title shows tag stripping, whitespace folding and entity decoding ("&amp;" becomes
        // "&"). Products shows a two-line cell folded into one line, and Size shows that only the
        // _size span is taken.
        Assert.Equal(new CatalogItem("Realtek & Co - Net - 10.1.2.3", "Windows 10 and later drivers, Windows 11",
            "Drivers (Networking)", "5/6/2024", "10.1.2.3", "1.2 MB", "3f1b6c2e-0d4a-4c38-9d51-0a2b9c7e8f10"), items[0]);
        Assert.Equal("a6e0c1d2-7b3f-4e59-8a10-5c4d3e2f1a09", items[1].Guid);
        Assert.Equal("700 KB", items[1].Size);
        // A page with no matching rows gives an empty list, not an error.
        Assert.Empty(CatalogService.ParseSearchPage("<html><span>We did not find any results</span></html>"));
    }

    [Fact]
    public void DownloadDialogGivesFirstFileUrl()
    {
        var reply = """
            <script>
            var downloadInformation = new Array();
            downloadInformation[0].files[0].url = 'https://catalog.s.download.windowsupdate.com/d/msdownload/update/driver/drvs/2024/05/first.cab';
            downloadInformation[0].files[1].url = 'https://catalog.s.download.windowsupdate.com/second.cab';
            </script>
            """;

        // With two url assignments in the reply, the first match is returned.
        Assert.Equal("https://catalog.s.download.windowsupdate.com/d/msdownload/update/driver/drvs/2024/05/first.cab",
            CatalogService.ParseDownloadUrl(reply));
        // A script without any files[...].url assignment gives null.
        Assert.Null(CatalogService.ParseDownloadUrl("<script>var downloadInformation = new Array();</script>"));
    }
}
