namespace BrivaVio.Models;

/// <summary>
/// Обновление драйвера из Windows Update.
/// </summary>
public sealed class DriverUpdateItem
{
    public string Title { get; init; } = "";
    public string DriverClass { get; init; } = "";
    public string Version { get; init; } = "";
    public string Date { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string HardwareId { get; init; } = "";
    public double SizeMb { get; init; }

    /// <summary>Объект обновления WUA; InstallAsync передаёт его обратно в COM.</summary>
    public object? Payload { get; init; }

    /// <summary>Отметка в таблице: столбец-флажок пишет её сам.</summary>
    public bool IsSelected { get; set; }
}
