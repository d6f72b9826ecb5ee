using System.Xml.Linq;

namespace BrivaVio.Services;

/// <summary>Одно обновление, извлечённое из отчёта о запуске OEM-инструмента.</summary>
public sealed record OemUpdateItem(string Source, string Title, string Version, string Category, string Id);

/// <summary>
/// Универсальный разбор XML-отчётов, которые пишут OEM-инструменты обновления
/// (HPIA, LSUClient, Dell UWS, ...). Их форматы разные, но почти все устроены
/// как повторяющийся элемент «запись об обновлении» с набором полей-элементов.
/// </summary>
public static class OemReportParser
{
    /// <summary>Имена элементов, похожих на запись об обновлении.</summary>
    private static readonly string[] ItemHints = { "update", "recommendation", "softpaq", "package", "driver", "item" };

    /// <summary>Имена полей, из которых берём человеко-понятный заголовок.</summary>
    private static readonly string[] TitleHints = { "name", "title", "displayname", "description", "caption" };

    /// <summary>Имена полей версии.</summary>
    private static readonly string[] VersionHints = { "version", "versionnumber", "currentversion", "latestversion" };

    /// <summary>Имена полей категории.</summary>
    private static readonly string[] CategoryHints = { "category", "type", "componenttype", "class", "classification" };

    /// <summary>Имена полей с идентификатором.</summary>
    private static readonly string[] IdHints = { "id", "packageid", "softpaqnumber", "guid", "updateid" };

    /// <summary>
    /// Разбирает файл отчёта; при недоступности или невалидном XML возвращает пусто.
    /// </summary>
    public static IReadOnlyList<OemUpdateItem> ParseFile(string path, string source)
    {
        try { return Parse(XDocument.Load(path), source); } catch { return Array.Empty<OemUpdateItem>(); }
    }

    /// <summary>Собирает из документа все обновления, которые похожи на обновления драйверов.</summary>
    public static IReadOnlyList<OemUpdateItem> Parse(XDocument doc, string source)
    {
        var result = new List<OemUpdateItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Every element with children is a candidate, including the root and container elements. A
        // container whose children all have children yields no fields and is skipped.
        foreach (var el in doc.Descendants())
        {
            if (!el.HasElements) continue;

            // Сначала собираем плоские поля этой записи. Дубликаты схлопываем,
            // предпочитая первое непустое значение.
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in el.Elements())
            {
                // Only leaf children count as fields; nested structures are ignored for this
                // record.
                if (child.HasElements) continue;
                var key = child.Name.LocalName;
                var value = child.Value.Trim();
                if (value.Length > 0 && !fields.ContainsKey(key)) fields[key] = value;
            }

            // Запись считается обновлением только если среди её полей есть
            // заголовок или версия.
            if (fields.Count == 0) continue;

            string title = Pick(fields, TitleHints) ?? "";
            string version = Pick(fields, VersionHints) ?? "";
            if (title.Length == 0 && version.Length == 0) continue;

            string category = Pick(fields, CategoryHints) ?? "";
            string id = Pick(fields, IdHints) ?? "";

            // Duplicates are judged by title, version and ID, ignoring case. Category and source
            // take no part.
            var dedupKey = $"{title}|{version}|{id}";
            if (!seen.Add(dedupKey)) continue;
            result.Add(new OemUpdateItem(source, title, version, category, id));

            // Output is capped at 100 items, and the rest of the document is not read.
            if (result.Count >= 100) break;
        }
        return result;
    }

    /// <summary>Из подмножества свойств вытаскивает первую непустую запись по списку подходящих имён.</summary>
    private static string? Pick(IReadOnlyDictionary<string, string> fields, IEnumerable<string> hints)
    {
        // Hint order outranks field order, and matching is by substring. A "CurrentVersion" field
        // already matches the first hint "version", and the "id" hint also matches names such as
        // "Guid" or "ParentId".
        foreach (var hint in hints)
            foreach (var kv in fields)
                if (kv.Key.Contains(hint, StringComparison.OrdinalIgnoreCase) && kv.Value.Length > 0)
                    return kv.Value;
        return null;
    }

}
