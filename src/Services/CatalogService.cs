using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace BrivaVio.Services;

/// <summary>
/// Строка результатов поиска в каталоге Microsoft Update; свойства становятся столбцами таблицы.
/// </summary>
public sealed record CatalogItem(
    string Title,
    string Products,
    string Classification,
    string LastUpdated,
    string Version,
    string Size,
    string Guid);

/// <summary>
/// Поиск драйверов в каталоге Microsoft Update по Hardware ID и получение ссылки на файл.
/// </summary>
public static class CatalogService
{
    private const string CatalogUrl = "https://www.catalog.update.microsoft.com/";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Network errors propagate; CatalogDialog.LoadAsync shows them.
    /// </summary>
    public static async Task<List<CatalogItem>> SearchAsync(string hardwareId)
    {
        var html = await Http.GetStringAsync(CatalogUrl + "Search.aspx?q=" + Uri.EscapeDataString(hardwareId));
        var items = ParseSearchPage(html);
        LogHub.Write($"Каталог: «{hardwareId}» — найдено {items.Count}.");
        return items;
    }

    /// <summary>
    /// Each result row is &lt;tr id="{guid}_R{n}"&gt;, and its cells are &lt;td id="{guid}_C{k}_R{n}"&gt;:
    /// k=1 title, 2 products, 3 classification, 4 last updated, 5 version, 6 size
    /// (&lt;span id="{guid}_size"&gt;).
    /// </summary>
    internal static List<CatalogItem> ParseSearchPage(string html)
    {
        var items = new List<CatalogItem>();
        foreach (Match row in Regex.Matches(html, @"<tr[^>]*\bid=""([\w-]+)_R(\d+)""[^>]*>(.*?)</tr>",
                     RegexOptions.Singleline | RegexOptions.IgnoreCase))
        {
            var guid = row.Groups[1].Value;
            string Cell(string pattern)
            {
                var cell = Regex.Match(row.Groups[3].Value, pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase);
                return cell.Success ? CellText(cell.Groups[1].Value) : "";
            }
            string Column(int k) =>
                Cell($@"<td[^>]*\bid=""{Regex.Escape(guid)}_C{k}_R{row.Groups[2].Value}""[^>]*>(.*?)</td>");
            // The size cell also holds the byte count in a hidden span, so only the _size span is read.
            items.Add(new CatalogItem(Column(1), Column(2), Column(3), Column(4), Column(5),
                Cell($@"<span[^>]*\bid=""{Regex.Escape(guid)}_size""[^>]*>(.*?)</span>"), guid));
        }
        return items;
    }

    /// <summary>Tags are stripped, entities decoded and whitespace folded to single spaces.</summary>
    private static string CellText(string html) =>
        Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")), @"\s+", " ").Trim();

    /// <summary>
    /// Returns the first file URL of the update, or null when there is none or on any error, which
    /// is logged. Its callers have no catch.
    /// </summary>
    public static async Task<string?> ResolveDownloadUrlAsync(string guid)
    {
        try
        {
            var updateIds = $"[{{\"size\":0,\"languages\":\"\",\"uidInfo\":\"{guid}\",\"updateID\":\"{guid}\"}}]";
            using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["updateIDs"] = updateIds });
            using var response = await Http.PostAsync(CatalogUrl + "DownloadDialog.aspx", form);
            response.EnsureSuccessStatusCode();
            var url = ParseDownloadUrl(await response.Content.ReadAsStringAsync());
            if (url == null) LogHub.Write("Каталог: в ответе нет ссылки на файл для " + guid);
            return url;
        }
        catch (Exception ex)
        {
            LogHub.Write("Каталог: не удалось получить ссылку: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The reply's script holds lines such as downloadInformation[0].files[0].url = 'https://…cab';
    /// the first one wins.
    /// </summary>
    internal static string? ParseDownloadUrl(string html)
    {
        var m = Regex.Match(html, @"downloadInformation\[\d+\]\.files\[\d+\]\.url\s*=\s*'([^']+)'");
        return m.Success ? m.Groups[1].Value : null;
    }
}
