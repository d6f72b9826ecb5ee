namespace BrivaVio.Services;

/// <summary>
/// Производитель ПК, определённый по WMI.
/// </summary>
public enum OemVendor
{
    Unknown,
    Dell,
    Hp,
    Lenovo,
    Asus,
    Msi,
    Acer,
    Other,
}
