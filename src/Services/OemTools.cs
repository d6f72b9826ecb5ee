namespace BrivaVio.Services;

/// <summary>
/// Какой OEM-сервис обновления удалось обнаружить в системе.
/// </summary>
public enum OemTool
{
    /// <summary>Не найден ни один известный инструмент.</summary>
    None,

    /// <summary>HP Image Assistant (HPIA).</summary>
    Hpia,

    /// <summary>HP Support Assistant.</summary>
    HpSupportAssistant,

    /// <summary>
    /// Members have no explicit values, so inserting one here renumbers every later member. Stored
    /// numeric values would then map to a different tool.
    /// </summary>
    HpClientRepo,

    /// <summary>Dell Command | Update.</summary>
    DellCommandUpdate,

    /// <summary>Lenovo System Update.</summary>
    LenovoSystemUpdate,

    /// <summary>Lenovo Vantage.</summary>
    LenovoVantage,

    /// <summary>ASUS Armoury Crate.</summary>
    AsusArmoury,

    /// <summary>Lenovo ThinInstaller.</summary>
    LenovoThinInstaller,

    /// <summary>MyASUS.</summary>
    AsusMyAsus,

    /// <summary>MSI Center.</summary>
    MsiCenter,

    /// <summary>Acer Care Center.</summary>
    AcerCareCenter,
}

/// <summary>
/// Описание найденного OEM-инструмента: тип, человеко-понятное имя, путь на диске
/// и, при необходимости, цель запуска (например, для UWP-приложений).
/// </summary>
public sealed record OemToolInfo(
    OemTool Kind,
    string DisplayName,
    string Path,
    string? LaunchTarget = null,
    bool IsAppx = false);
