namespace BrivaVio.Models;

/// <summary>
/// Устройство из инвентаризации вместе с его драйвером. Строки никогда не null: фильтр и поиск
/// вызывают на них Contains.
/// </summary>
public sealed class DriverDevice
{
    public string Name { get; init; } = "";
    public string DeviceClass { get; init; } = "";
    public string DriverVersion { get; init; } = "";
    public string DriverDate { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Status { get; init; } = "";
    public string HardwareId { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public bool IsProblem { get; init; }
}
